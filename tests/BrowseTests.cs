/*
 * Tests browsing the sample store through Session. GetNodes answers at once with the child names
 * for a node type and a slash-separated path. GetChildNodes runs in the background and leaves its
 * answer in getNodeList once isProcessRunning turns false. Empty or unopenable nodes come back as
 * placeholder strings rather than exceptions.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class BrowseTests
	{
		[Fact]
		public void ListsMailboxesOfUsersWithAHomeDatabase()
		{
			Session session = TestEnvironment.OpenFresh();

			// An empty path lists the top level of the node type; results are sorted first because
			// their order is not part of what is checked.
			string[] nodes = session.GetNodes("MailBoxes", "");

			Assert.Equal(new[] { "administrator", "alice", "bob" }, Sorted(nodes));
		}

		[Fact]
		public void ListsFoldersDownAPathInTheBackground()
		{
			Session session = TestEnvironment.OpenFresh();

			session.GetChildNodes("MailBoxes", "alice");
			// getNodeList is read only after the flag clears, so each listing is finished before
			// the next call starts.
			while (session.isProcessRunning)
				Thread.Sleep(50);
			// The first result is captured here because the second GetChildNodes call replaces
			// getNodeList.
			string[] folders = session.getNodeList;
			session.GetChildNodes("MailBoxes", "alice/Inbox");
			while (session.isProcessRunning)
				Thread.Sleep(50);

			Assert.Equal(new[] { "Contacts", "Inbox", "Sent Items" }, Sorted(folders));
			Assert.Equal(new[] { "Projects" }, session.getNodeList);
			Assert.Equal("", session.SessionError);
		}

		[Fact]
		public void ListsPublicFoldersAndAddressLists()
		{
			Session session = TestEnvironment.OpenFresh();

			Assert.Equal(new[] { "Marketing", "Support" }, Sorted(session.GetNodes("Public Folders", "")));
			Assert.Equal(new[] { "Campaigns" }, session.GetNodes("Public Folders", "Marketing"));
			Assert.Equal(new[] { "All Contacts", "All Users" }, Sorted(session.GetNodes("Address Lists", "")));
		}

		[Fact]
		public void ReportsEmptyAndMissingNodes()
		{
			Session session = TestEnvironment.OpenFresh();

			// An existing node without children yields one placeholder entry, while a path under
			// an unknown mailbox yields an error entry and names the mailbox in SessionError.
			Assert.Equal(new[] { "No Objects Found" }, session.GetNodes("MailBoxes", "alice/Sent Items"));
			Assert.Equal(new[] { "No Objects Found" }, session.GetNodes("Address Lists", "All Users"));
			Assert.Equal(new[] { "Error in Opening Object" }, session.GetNodes("MailBoxes", "nobody/Inbox"));
			Assert.Contains("nobody", session.SessionError);
			// Writes a boolean that cannot be parsed into one public folder's property file; the
			// test expects listing the whole public folder root to fail, not just to skip that
			// folder.
			File.WriteAllText(TestEnvironment.StorePath("public folders", ".Support.props"), "DAV:ishidden\tbool\tperhaps\n");
			Assert.Equal(new[] { "Error in Opening Object" }, session.GetNodes("Public Folders", ""));
		}

		[Fact]
		public void LooksUpAMailboxFolderByName()
		{
			Session session = TestEnvironment.OpenFresh();
			MailBox alice = new MailBox("alice@example.com", session, null);
			alice.Open();

			// GetDirectories is indexed by folder name, and the folder is opened before its
			// Metadata is read.
			IDirectory inbox = alice.GetDirectories()["Inbox"];

			Assert.Equal("Inbox", inbox.Name);
			inbox.Open();
			Assert.Equal("MailBoxFolder", inbox.Metadata.ContentType);
		}

		static string[] Sorted(string[] nodes)
		{
			// A clone is sorted so the caller's array stays untouched, and ordinal comparison
			// keeps the expected order free of culture rules.
			string[] copy = (string[])nodes.Clone();
			Array.Sort(copy, StringComparer.Ordinal);
			return copy;
		}
	}
}
