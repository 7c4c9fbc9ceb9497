// Stand-in for System.DirectoryServices.DirectoryEntries (an ADSI container's children): the
// entries one level below an entry, found, enumerated and added on slapd.
using System;
using System.Collections;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	public class DirectoryEntries : IEnumerable
	{
		DirectoryEntry parent;

		internal DirectoryEntries(DirectoryEntry parent)
		{
			this.parent = parent;
		}

		// The child with this RDN ("CN=..."); throws when there is none.
		public DirectoryEntry Find(string name)
		{
			ArrayList found = parent.Search(name + "," + parent.DN, LdapConnection.SCOPE_BASE, "(objectClass=*)", Ldap.EntryAttributes);
			LdapEntry e = (LdapEntry)found[0];
			DirectoryEntry child = new DirectoryEntry(e.DN, parent);
			child.Fill(e);
			return child;
		}

		public DirectoryEntry Add(string name, string schemaClassName)
		{
			return new DirectoryEntry(name + "," + parent.DN, parent, schemaClassName);
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList children = new ArrayList();
			foreach (LdapEntry e in parent.Search(parent.DN, LdapConnection.SCOPE_ONE, "(objectClass=*)", Ldap.EntryAttributes))
			{
				DirectoryEntry child = new DirectoryEntry(e.DN, parent);
				child.Fill(e);
				children.Add(child);
			}
			return children.GetEnumerator();
		}
	}
}
