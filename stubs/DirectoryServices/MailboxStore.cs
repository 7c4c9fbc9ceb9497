// Stand-in for CDOEXM's mailbox object behind a user's DirectoryEntry.NativeObject
// (CDOEXM.IMailboxStore): CreateMailbox gives the user a home mailbox store and, if it has none, an
// alias; both are written by the entry's CommitChanges.
using System;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
	internal class MailboxStore : CDOEXM.IMailboxStore
	{
		DirectoryEntry user;

		internal MailboxStore(DirectoryEntry user)
		{
			this.user = user;
		}

		// HomeMDBURL is the store's DN, with or without "LDAP://".
		public void CreateMailbox(string HomeMDBURL)
		{
			PropertyCollection p = user.Properties;
			if (p["homeMDB"].Count > 0)
				throw new COMException("The user already has a mailbox: " + user.Path, unchecked((int)0x80004005));
			string homeMDB = HomeMDBURL;
			if (homeMDB.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
				homeMDB = homeMDB.Substring(7);
			p["homeMDB"].Value = homeMDB;
			if (p["mailNickname"].Count == 0)
			{
				if (p["sAMAccountName"].Count > 0)
					p["mailNickname"].Value = p["sAMAccountName"][0];
				else
					p["mailNickname"].Value = p["cn"][0];
			}
		}
	}
}
