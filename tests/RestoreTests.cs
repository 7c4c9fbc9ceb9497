/*
 * Tests restore end to end. Each test backs up part of the freshly copied sample store or
 * directory through TestEnvironment, then deletes or changes part of the store or the LDAP
 * directory, restores, and checks what came back. Restores run in the background and are polled
 * through isRestoreRunning. isRestoreSuccess, hasRestoreErrors, RestoreErrorMessage and
 * SessionError report the outcome. Tests that change the directory pass true to OpenFresh, so
 * slapd starts again on the sample data.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class RestoreTests
	{
		/// <summary>
		/// Distinguished name of the sample user whose mailbox some tests remove and then expect
		/// the restore to recreate.
		/// </summary>
		const string AliceDN = "LDAP://CN=Alice,CN=Users,DC=example,DC=com";

		[Fact]
		public void AppendBringsBackWhatWasDeletedAndKeepsWhatWasAdded()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			string welcome = TestEnvironment.StorePath("MBX", "alice", "Inbox", "Welcome.EML");
			// The original bytes are kept to show the restored message comes back byte for byte
			// the same.
			byte[] original = File.ReadAllBytes(welcome);
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);
			File.Delete(welcome);
			Directory.Delete(TestEnvironment.StorePath("MBX", "alice", "Sent Items"), true);
			File.WriteAllText(TestEnvironment.StorePath("MBX", "alice", "Inbox", "New.EML"), "Subject: new\r\n\r\nnew\r\n");

			TestEnvironment.Restore(session, bk, false);

			// The failure text joins both error sources, so a failed assertion shows why the
			// restore failed.
			Assert.True(session.isRestoreSuccess, session.RestoreErrorMessage + session.SessionError);
			Assert.Equal(original, File.ReadAllBytes(welcome));
			// Opening the restored message through CDO checks that the store itself sees a mail
			// message of the expected class, not only that a file exists.
			CDO.IItem item = new CDO.ItemClass();
			item.DataSource.Open("file://./backofficestorage/example.com/MBX/alice/Inbox/Welcome.EML", null,
				ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
			Assert.Equal("urn:content-classes:message", item.Fields["DAV:contentclass"].Value);
			Assert.Equal("IPM.Note", item.Fields["http://schemas.microsoft.com/exchange/outlookmessageclass"].Value);
			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Sent Items", "Re Lunch on Friday.EML")));
			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Inbox", "New.EML")));
		}

		[Fact]
		public void OverwriteLeavesExactlyTheBackedUpItems()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			// A node below a mailbox is given with a backslash; only alice's Inbox is backed up
			// here.
			TestEnvironment.Backup(session, "MailBoxes", "alice\\Inbox", bk, false);
			string inbox = TestEnvironment.StorePath("MBX", "alice", "Inbox");
			File.Delete(Path.Combine(inbox, "Welcome.EML"));
			File.WriteAllText(Path.Combine(inbox, "New.EML"), "Subject: new\r\n\r\nnew\r\n");

			// Here the restore goes through startRestore, whose boolean result is asserted; true
			// selects overwrite mode.
			Assert.True(session.startRestore(bk, true), session.RestoreErrorMessage + session.SessionError);

			// Names starting with a dot, such as the .props files, are left out; New.EML must be
			// gone and Welcome.EML back.
			Assert.Equal(new[] { "Lunch on Friday.EML", "Quarterly report.EML", "Welcome.EML" },
				Directory.GetFiles(inbox).Select(Path.GetFileName).Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal));
			Assert.True(File.Exists(Path.Combine(inbox, "Projects", "Project kickoff.EML")));
		}

		[Fact]
		public void CreatesAMissingPublicFolderTree()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "Public Folders", "", bk, false);
			Directory.Delete(TestEnvironment.StorePath("public folders", "Marketing"), true);

			// Restoring from the Marketing folder of the backup must recreate the deleted folder
			// along with its Campaigns child folder.
			TestEnvironment.Restore(session, Path.Combine(bk, "Marketing"), false);

			Assert.True(session.isRestoreSuccess, session.RestoreErrorMessage + session.SessionError);
			Assert.True(File.Exists(TestEnvironment.StorePath("public folders", "Marketing", "Spring campaign.EML")));
			Assert.True(File.Exists(TestEnvironment.StorePath("public folders", "Marketing", "Campaigns", "Trade fair.EML")));
			Assert.Equal(new[] { "Campaigns" }, session.GetNodes("Public Folders", "Marketing"));
		}

		[Fact]
		public void RestoresChangedAndDeletedAddressLists()
		{
			Session session = TestEnvironment.OpenFresh(true);
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "Address Lists", "", bk, false);
			string store = session.AdressListStorePath.Substring(7);
			DirectoryEntry users = new DirectoryEntry("LDAP://CN=All Users," + store, TestEnvironment.User, TestEnvironment.Password);
			users.Properties["displayName"].Value = "Changed";
			users.CommitChanges();
			// The container is deleted with the ldapdelete tool against the local slapd, and the
			// next line confirms it is gone before restoring.
			TestEnvironment.Run("ldapdelete", "-x -H ldap://127.0.0.1:389 -D CN=Administrator,CN=Users,DC=example,DC=com -w "
				+ TestEnvironment.Password + " \"CN=All Contacts," + store + "\"");
			Assert.False(DirectoryEntry.Exists("LDAP://CN=All Contacts," + store));

			// Each address list is restored from its own folder in the backup: one must undo a
			// changed displayName, the other must recreate a deleted container with its schema
			// class.
			TestEnvironment.Restore(session, Path.Combine(bk, "All Users"), false);
			TestEnvironment.Restore(session, Path.Combine(bk, "All Contacts"), false);

			Assert.True(session.isRestoreSuccess, session.RestoreErrorMessage + session.SessionError);
			Assert.Equal("All Users", new DirectoryEntry("LDAP://CN=All Users," + store, TestEnvironment.User, TestEnvironment.Password).Properties["displayName"].Value);
			DirectoryEntry contacts = new DirectoryEntry("LDAP://CN=All Contacts," + store, TestEnvironment.User, TestEnvironment.Password);
			Assert.Equal("addressBookContainer", contacts.SchemaClassName);
			Assert.Equal("All Contacts", contacts.Properties["displayName"].Value);
		}

		[Fact]
		public void GivesADistributionListItsMembersBack()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "MailBoxes", "alice\\Contacts", bk, false);
			string team = TestEnvironment.StorePath("MBX", "alice", "Contacts", "Team.EML");
			// The property file beside the item is deleted too, so nothing of the list is left in
			// the store.
			File.Delete(team);
			File.Delete(Path.Combine(Path.GetDirectoryName(team), ".Team.EML.props"));

			// Restoring once in append mode and once in overwrite mode writes the list's members
			// through both paths.
			TestEnvironment.Restore(session, bk, false);
			TestEnvironment.Restore(session, bk, true);

			Assert.True(session.isRestoreSuccess, session.RestoreErrorMessage + session.SessionError);
			// Each restore of the list wrote its members over WebDAV; the server still answers.
			TestEnvironment.Backup(session, "MailBoxes", "alice\\Contacts", TestEnvironment.NewFolder(), false);
			Assert.False(session.hasBackupErrors, session.BackupErrorMessage);
			ADODB.Record record = new ADODB.Record();
			record.Open("file://./backofficestorage/example.com/MBX/alice/Contacts/Team.EML", null, ADODB.ConnectModeEnum.adModeRead,
				ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
			// The restored item must be a group that keeps both member entries in their original
			// order.
			Assert.Equal("urn:content-classes:group", record.Fields["DAV:contentclass"].Value);
			Assert.Equal(new[] { "Ym9iQGV4YW1wbGUuY29t", "Y2Fyb2xAZXhhbXBsZS5jb20=" },
				(string[])record.Fields["http://schemas.microsoft.com/mapi/dlmembers"].Value);
		}

		[Fact]
		public void CreatesAMailboxThatWasLost()
		{
			Session session = TestEnvironment.OpenFresh(true);
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);
			// The backup is taken before the user loses its address, home database and store
			// folder, so the restore has to recreate the mailbox itself.
			LoseAlicesMailbox();

			TestEnvironment.Restore(session, bk, false);

			Assert.True(session.isRestoreSuccess, session.RestoreErrorMessage + session.SessionError);
			DirectoryEntry alice = new DirectoryEntry(AliceDN, TestEnvironment.User, TestEnvironment.Password);
			Assert.Equal("alice@example.com", alice.Properties["mail"].Value);
			// The recreated mailbox takes the session's own home database, and the user shows up
			// again in the mailbox listing.
			Assert.Equal(session.HomeMDB, alice.Properties["homeMDB"].Value);
			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Inbox", "Welcome.EML")));
			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Contacts", "Team.EML")));
			Assert.Contains("alice", session.GetNodes("MailBoxes", ""));
		}

		[Fact]
		public void CancelStopsARunningRestore()
		{
			Session session = TestEnvironment.OpenFresh(true);
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);
			LoseAlicesMailbox();

			// Started without polling, so the restore can be cancelled while it is still running.
			session.initiateRestore(bk, false);
			// The restore waits for the new mailbox after its test message has been delivered.
			while (!Directory.Exists(TestEnvironment.StorePath("MBX", "alice", "Inbox")))
				Thread.Sleep(50);
			// Once the Inbox exists, cancelling must stop the restore, report no success and leave
			// later folders such as Contacts uncreated.
			session.cancelRestore();

			Assert.False(session.isRestoreRunning);
			Assert.False(session.isRestoreSuccess);
			Assert.False(Directory.Exists(TestEnvironment.StorePath("MBX", "alice", "Contacts")));
		}

		[Fact]
		public void ReportsBrokenFilesAndGoesOn()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			TestEnvironment.Backup(session, "MailBoxes", "alice\\Inbox", bk, false);
			// Two files that are not zips: one named like a dated archive, with an @, and one
			// named like an item archive.
			File.WriteAllText(Path.Combine(bk, "Broken1@2026.rbexag"), "not a zip");
			File.WriteAllText(Path.Combine(bk, "Broken.EML.item.rbexag"), "not a zip either");
			// A zip whose entry's data is damaged: it opens, but does not unpack.
			string damaged = Path.Combine(bk, "Damaged1@2026.rbexag");
			using (ZipArchive zip = ZipFile.Open(damaged, ZipArchiveMode.Create))
			using (StreamWriter entry = new StreamWriter(zip.CreateEntry("Damaged.txt").Open()))
				entry.Write("damaged");
			byte[] bytes = File.ReadAllBytes(damaged);
			// A zip local file header is 30 bytes followed by the name and the extra field, whose
			// lengths sit at offsets 26 and 28, so this index is the first data byte of the entry.
			bytes[30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28)] = 0xFF;
			File.WriteAllBytes(damaged, bytes);
			File.Delete(TestEnvironment.StorePath("MBX", "alice", "Inbox", "Welcome.EML"));

			TestEnvironment.Restore(session, bk, false);

			// The broken archives set the recoverable error and are not deleted, the item error
			// names Broken.EML first, and Welcome.EML from the good archive is still restored.
			Assert.Equal("Failed to Unzip File(s)", session.RestoreRecoverableError);
			Assert.True(File.Exists(damaged));
			Assert.True(session.hasRestoreErrors);
			Assert.False(session.isRestoreSuccess);
			Assert.StartsWith("Broken.EML", session.RestoreErrorMessage);
			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Inbox", "Welcome.EML")));
		}

		[Fact]
		public void OlderEntriesRoundTripAnUnpackedTree()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			// BackupManager and RestoreManager are driven directly here; the static TempPath is
			// pointed at the backup folder before the backup runs.
			BackupManager.TempPath = bk + "\\";
			new BackupManager().Backup(bk + "\\", new MailBox("alice@example.com", session, null), BackupMode.Append, "All");
			// This backup writes one item archive per message into a folder tree that mirrors the
			// mailbox.
			Assert.True(File.Exists(Path.Combine(bk, "alice", "Inbox", "Projects", "Project kickoff.EML.item.rbexag")));
			Directory.Delete(TestEnvironment.StorePath("MBX", "alice", "Sent Items"), true);

			// Restoring from the unpacked alice folder must bring back the deleted Sent Items
			// folder.
			new RestoreManager().Restore(Path.Combine(bk, "alice"), session, RestoreMode.Append);

			Assert.True(File.Exists(TestEnvironment.StorePath("MBX", "alice", "Sent Items", "Re Lunch on Friday.EML")));
		}

		/// <summary>
		/// The user keeps its account but loses its mail address, its mailbox database and the
		/// mailbox folder in the store.
		/// </summary>
		static void LoseAlicesMailbox()
		{
			DirectoryEntry alice = new DirectoryEntry(AliceDN, TestEnvironment.User, TestEnvironment.Password);
			alice.Properties["mail"].Value = null;
			alice.Properties["homeMDB"].Value = null;
			alice.CommitChanges();
			Directory.Delete(TestEnvironment.StorePath("MBX", "alice"), true);
		}
	}
}
