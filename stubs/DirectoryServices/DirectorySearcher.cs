// Stand-in for System.DirectoryServices.DirectorySearcher, SearchResult, SearchResultCollection,
// ResultPropertyCollection and ResultPropertyValueCollection (ADSI's IDirectorySearch): a subtree
// search on slapd below the search root, with the root's credentials. Result property names are
// lower case, values strings; every result also has "name", the value of its RDN.
using System;
using System.Collections;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	public class DirectorySearcher
	{
		DirectoryEntry searchRoot;
		string filter = "(objectClass=*)";

		public DirectorySearcher()
		{
		}

		public DirectorySearcher(DirectoryEntry searchRoot, string filter)
		{
			this.searchRoot = searchRoot;
			this.filter = filter;
		}

		public DirectoryEntry SearchRoot
		{
			get
			{
				return searchRoot;
			}
			set
			{
				searchRoot = value;
			}
		}

		public string Filter
		{
			get
			{
				return filter;
			}
			set
			{
				filter = value;
			}
		}

		// The first result, or null.
		public SearchResult FindOne()
		{
			SearchResultCollection results = FindAll();
			if (results.Count == 0)
				return null;
			return results[0];
		}

		public SearchResultCollection FindAll()
		{
			SearchResultCollection results = new SearchResultCollection();
			foreach (LdapEntry e in searchRoot.Search(searchRoot.DN, LdapConnection.SCOPE_SUB, filter, null))
				results.Add(new SearchResult(e, searchRoot));
			return results;
		}

		// Nothing is held: results are read in full and connections are shared (see Ldap.Connect).
		public void Dispose()
		{
		}
	}

	public class SearchResultCollection : ReadOnlyCollectionBase
	{
		internal SearchResultCollection()
		{
		}

		public SearchResult this[int index]
		{
			get
			{
				return (SearchResult)InnerList[index];
			}
		}

		internal void Add(SearchResult result)
		{
			InnerList.Add(result);
		}

		// Nothing is held: the results are in memory.
		public void Dispose()
		{
		}
	}

	public class SearchResult
	{
		string dn;
		DirectoryEntry root;
		ResultPropertyCollection properties = new ResultPropertyCollection();

		internal SearchResult(LdapEntry entry, DirectoryEntry root)
		{
			dn = entry.DN;
			this.root = root;
			foreach (LdapAttribute a in entry.getAttributeSet())
				properties.Add(a.Name, a.StringValueArray);
			if (!properties.Contains("name"))
				properties.Add("name", new string[] { Ldap.RdnValue((string)Ldap.SplitDN(dn)[0]) });
		}

		public ResultPropertyCollection Properties
		{
			get
			{
				return properties;
			}
		}

		// The entry found, bound with the search root's credentials.
		public DirectoryEntry GetDirectoryEntry()
		{
			return new DirectoryEntry(dn, root);
		}
	}

	public class ResultPropertyCollection : DictionaryBase
	{
		internal ResultPropertyCollection()
		{
		}

		// A property the result does not have gives an empty collection.
		public ResultPropertyValueCollection this[string name]
		{
			get
			{
				object values = Dictionary[name.ToLowerInvariant()];
				if (values == null)
					return new ResultPropertyValueCollection(new object[0]);
				return (ResultPropertyValueCollection)values;
			}
		}

		public bool Contains(string propertyName)
		{
			return Dictionary.Contains(propertyName.ToLowerInvariant());
		}

		internal void Add(string name, object[] values)
		{
			Dictionary[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);
		}
	}

	public class ResultPropertyValueCollection : ReadOnlyCollectionBase
	{
		internal ResultPropertyValueCollection(object[] values)
		{
			InnerList.AddRange(values);
		}

		public object this[int index]
		{
			get
			{
				return InnerList[index];
			}
		}
	}
}
