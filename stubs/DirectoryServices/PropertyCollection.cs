// Stand-in for System.DirectoryServices.PropertyCollection and PropertyValueCollection (ADSI's
// property cache of an entry): names matched without regard to case, kept as the server gives
// them; values are strings; a set value is written by DirectoryEntry.CommitChanges.
using System;
using System.Collections;
using System.Globalization;

namespace System.DirectoryServices
{
	public class PropertyCollection
	{
		Hashtable byName = new Hashtable(StringComparer.OrdinalIgnoreCase);
		ArrayList all = new ArrayList();

		// A property the entry does not have is an empty one, which can be set.
		public PropertyValueCollection this[string propertyName]
		{
			get
			{
				PropertyValueCollection p = (PropertyValueCollection)byName[propertyName];
				if (p == null)
				{
					p = new PropertyValueCollection(propertyName, new string[0]);
					byName[propertyName] = p;
					all.Add(p);
				}
				return p;
			}
		}

		public ICollection PropertyNames
		{
			get
			{
				ArrayList names = new ArrayList();
				foreach (PropertyValueCollection p in all)
					if (p.Count > 0)
						names.Add(p.PropertyName);
				return names;
			}
		}

		internal void Load(string name, string[] values)
		{
			PropertyValueCollection p = new PropertyValueCollection(name, values);
			byName[name] = p;
			all.Add(p);
		}

		internal ArrayList Changed()
		{
			ArrayList changed = new ArrayList();
			foreach (PropertyValueCollection p in all)
				if (p.IsChanged)
					changed.Add(p);
			return changed;
		}
	}

	public class PropertyValueCollection
	{
		string name;
		ArrayList values;
		internal bool IsChanged;

		internal PropertyValueCollection(string name, string[] values)
		{
			this.name = name;
			this.values = new ArrayList(values);
		}

		public string PropertyName
		{
			get
			{
				return name;
			}
		}

		public int Count
		{
			get
			{
				return values.Count;
			}
		}

		public object this[int index]
		{
			get
			{
				return values[index];
			}
		}

		// As in ADSI: null when empty, the value when there is one, an object[] when there are more.
		// Setting replaces all values (an object[] gives several, null none).
		public object Value
		{
			get
			{
				if (values.Count == 0)
					return null;
				if (values.Count == 1)
					return values[0];
				return values.ToArray();
			}
			set
			{
				values.Clear();
				if (value is object[])
				{
					foreach (object v in (object[])value)
						values.Add(Convert.ToString(v, CultureInfo.InvariantCulture));
				}
				else if (value != null)
					values.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
				IsChanged = true;
			}
		}

		internal string[] Strings()
		{
			return (string[])values.ToArray(typeof(string));
		}
	}
}
