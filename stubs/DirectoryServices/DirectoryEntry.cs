// Stand-in for System.DirectoryServices.DirectoryEntry (an ADSI object of the LDAP provider): one
// directory entry on slapd. It binds at first use, on a connection shared per bind (see Ldap.Connect),
// and keeps its properties until CommitChanges writes the changed ones (a new entry is added).
using System;
using System.Collections;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		string path;
		string dn;
		string user;
		string password;
		string bindDn;
		string className;
		PropertyCollection properties;
		bool isNew;

		public DirectoryEntry(string path, string username, string password)
			: this(path, username, password, AuthenticationTypes.Secure)
		{
		}

		public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
		{
			this.path = path;
			dn = Ldap.PathToDN(path);
			user = username;
			this.password = password;
		}

		// An entry below or found from another one, with its credentials.
		internal DirectoryEntry(string dn, DirectoryEntry from)
		{
			this.dn = Ldap.FormatDN(dn);
			path = "LDAP://" + this.dn;
			user = from.user;
			password = from.password;
			bindDn = from.bindDn;
		}

		// A new entry of the given class, added to the directory at CommitChanges.
		internal DirectoryEntry(string dn, DirectoryEntry parent, string schemaClassName)
			: this(dn, parent)
		{
			className = schemaClassName;
			properties = new PropertyCollection();
			isNew = true;
		}

		public string Path
		{
			get
			{
				return path;
			}
		}

		public string Name
		{
			get
			{
				return (string)Ldap.SplitDN(dn)[0];
			}
		}

		public string SchemaClassName
		{
			get
			{
				if (className == null)
					Load();
				return className;
			}
		}

		public PropertyCollection Properties
		{
			get
			{
				if (properties == null)
					Load();
				return properties;
			}
		}

		public DirectoryEntries Children
		{
			get
			{
				return new DirectoryEntries(this);
			}
		}

		// The mailbox interface (CDOEXM.IMailboxStore) that a user object has.
		public object NativeObject
		{
			get
			{
				if (SchemaClassName != "user")
					throw new NotSupportedException("Only a user has a native object here: " + path);
				return new MailboxStore(this);
			}
		}

		internal string DN
		{
			get
			{
				return dn;
			}
		}

		public void CommitChanges()
		{
			if (properties == null)
				return;
			ArrayList changed = properties.Changed();
			LdapConnection conn = Connect();
			try
			{
				if (isNew)
				{
					string rdn = Name;
					string rdnType = rdn.Substring(0, rdn.IndexOf('='));
					LdapAttributeSet attributes = new LdapAttributeSet();
					attributes.Add(new LdapAttribute("objectClass", className));
					if (properties[rdnType].Count == 0)
						attributes.Add(new LdapAttribute(rdnType, Ldap.RdnValue(rdn)));
					foreach (PropertyValueCollection p in changed)
						if (p.Count > 0)
							attributes.Add(new LdapAttribute(p.PropertyName, p.Strings()));
					conn.Add(new LdapEntry(dn, attributes));
					isNew = false;
				}
				else if (changed.Count > 0)
				{
					LdapModification[] mods = new LdapModification[changed.Count];
					for (int i = 0; i < mods.Length; i++)
					{
						PropertyValueCollection p = (PropertyValueCollection)changed[i];
						mods[i] = new LdapModification(LdapModification.REPLACE, new LdapAttribute(p.PropertyName, p.Strings()));
					}
					conn.Modify(dn, mods);
				}
			}
			catch (LdapException e)
			{
				throw Ldap.Error(e);
			}
			// Read back from the directory at the next use.
			properties = null;
		}

		// Nothing is held by the entry: connections are shared (see Ldap.Connect).
		public void Close()
		{
		}

		// Looks the entry up anonymously (slapd lets anyone read).
		public static bool Exists(string path)
		{
			try
			{
				Ldap.Search(Ldap.Connect(null, null), Ldap.PathToDN(path), LdapConnection.SCOPE_BASE, "(objectClass=*)", new string[] { "1.1" });
				return true;
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				if (e.ErrorCode == unchecked((int)0x80072030))
					return false;
				throw;
			}
		}

		// Searches with this entry's credentials.
		internal ArrayList Search(string baseDn, int scope, string filter, string[] attributes)
		{
			return Ldap.Search(Connect(), baseDn, scope, filter, attributes);
		}

		// Takes the properties and the class from an entry read from the server.
		internal void Fill(LdapEntry entry)
		{
			properties = new PropertyCollection();
			className = null;
			string[] classes = null;
			foreach (LdapAttribute a in entry.getAttributeSet())
			{
				if (string.Equals(a.Name, "structuralObjectClass", StringComparison.OrdinalIgnoreCase))
				{
					className = a.StringValue;
					continue;
				}
				if (string.Equals(a.Name, "objectClass", StringComparison.OrdinalIgnoreCase))
					classes = a.StringValueArray;
				properties.Load(a.Name, a.StringValueArray);
			}
			if (className == null && classes != null)
				className = classes[classes.Length - 1];
		}

		void Load()
		{
			ArrayList found = Search(dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", Ldap.EntryAttributes);
			Fill((LdapEntry)found[0]);
		}

		LdapConnection Connect()
		{
			if (bindDn == null && !string.IsNullOrEmpty(user))
				bindDn = Ldap.FindUser(user, dn);
			return Ldap.Connect(bindDn, password);
		}
	}
}
