using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class BackupTests
	{
		/// <summary>
		/// Entry names expected for the three messages in the test Inbox; each such entry is itself
		/// an archive, which Entries opens below.
		/// </summary>
		static readonly string[] InboxItems = { "Lunch on Friday.EML.item.rbexag", "Quarterly report.EML.item.rbexag", "Welcome.EML.item.rbexag" };

		/// <summary>
		/// A full mailbox backup writes one archive at the mailbox level and one archive per
		/// folder, in a matching folder tree. Inside a message's nested archive the first entry is
		/// the message file byte for byte and the second is its metadata. Here that metadata
		/// carries the store's item defaults for content class and MAPI class.
		/// </summary>
		[Fact]
		public void BacksUpAMailboxIntoArchivesPerFolder()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();

			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);

			Assert.True(session.isBackupSuccess, session.SessionError);
			Assert.False(session.hasBackupErrors, session.BackupErrorMessage);
			Assert.Contains("BType: Full", session.getBackupInfo());
			Assert.Single(TestEnvironment.Archives(bk));
			// The mailbox's metadata entry is a plain serialized Metadata, not a nested item
			// archive, so it is deserialized directly rather than through ItemMetadata.
			Metadata mailbox = (Metadata)Metadata.MetadataSerializer.Deserialize(new MemoryStream(TestEnvironment.ArchiveContents(bk)["directory.metadata.rbexag"]));
			Assert.Equal("MailBox", mailbox.ContentType);
			Assert.Equal("alice", mailbox.Href);

			Dictionary<string, byte[]> inbox = TestEnvironment.ArchiveContents(Path.Combine(bk, "Inbox"));
			Assert.Equal(new[] { "directory.metadata.rbexag" }.Concat(InboxItems).OrderBy(n => n), inbox.Keys.OrderBy(n => n));
			List<KeyValuePair<string, byte[]>> item = TestEnvironment.Entries(new MemoryStream(inbox["Welcome.EML.item.rbexag"]));
			Assert.Equal("Welcome.EML", item[0].Key);
			Assert.Equal(File.ReadAllBytes(TestEnvironment.StorePath("MBX", "alice", "Inbox", "Welcome.EML")), item[0].Value);
			Assert.Equal("directory.metadata", item[1].Key);
			Metadata metadata = TestEnvironment.ItemMetadata(inbox["Welcome.EML.item.rbexag"]);
			Assert.Equal("urn:content-classes:message", metadata.ContentClass);
			Assert.Equal("IPM.Note", metadata.MapiClass);

			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Inbox", "Projects")));
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Sent Items")));
			Assert.Equal(4, session.ObjectCount);
		}

		[Fact]
		public void BacksUpAFolderByItsPath()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			// Target paths end in a backslash, the separator these paths are written with.
			BackupManager.TempPath = bk + "\\";
			session.OverwriteMode = true;

			// A folder is named as mailbox and folder path joined by a backslash. Only that folder
			// and its subfolders are backed up, straight into the target folder, so no Sent Items
			// folder appears.
			Assert.True(session.startBackup("MailBoxes", "alice\\Inbox", "", bk), session.SessionError);

			Dictionary<string, byte[]> inbox = TestEnvironment.ArchiveContents(bk);
			Assert.Equal(4, inbox.Count);
			Metadata folder = (Metadata)Metadata.MetadataSerializer.Deserialize(new MemoryStream(inbox["directory.metadata.rbexag"]));
			// The folder's Href is its path below the store, with a slash at both ends, and its
			// parent metadata is the mailbox.
			Assert.Equal("/alice/Inbox/", folder.Href);
			Assert.Equal("MailBox", folder.Parent.ContentType);
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Projects")));
			Assert.False(Directory.Exists(Path.Combine(bk, "Sent Items")));

			// An unknown mailbox makes startBackup return false, and SessionError names the
			// requested path.
			Assert.False(session.startBackup("MailBoxes", "nobody\\Inbox", "", bk));
			Assert.Contains("nobody\\Inbox", session.SessionError);
		}

		[Fact]
		public void AppendAddsAnArchiveAndOverwriteStartsOver()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();

			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);
			// Archive names carry a time stamp, which GetDateFromFile reads back, so waiting over
			// a second keeps the two runs' archives from sharing a stamp.
			Thread.Sleep(1100);
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);
			Assert.Equal(2, TestEnvironment.Archives(Path.Combine(bk, "Inbox")).Length);

			Thread.Sleep(1100);
			// With the last argument true the run overwrites, so only the new Inbox archive is
			// left.
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, true);
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Inbox")));
			Assert.True(session.isBackupSuccess, session.SessionError);
		}

		[Fact]
		public void StampsArchivesInUniversalTime()
		{
			// TZ is set to a zone hours ahead of UTC and the cached zone data is cleared. A stamp
			// written in local time would then fall outside the five-minute window below. The
			// finally block restores both settings for later tests.
			string zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			TimeZoneInfo.ClearCachedData();
			try
			{
				Session session = TestEnvironment.OpenFresh();
				string bk = TestEnvironment.NewFolder();

				TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);

				// The mailbox's own archive holds no items, so no backuper set its time.
				DateTime stamp = DateTime.Parse(BackupManager.GetDateFromFile(TestEnvironment.Archives(bk)[0]),
					CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
				Assert.InRange(stamp, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", zone);
				TimeZoneInfo.ClearCachedData();
			}
		}

		/// <summary>
		/// After a first pair of Append runs, three archives they produced are overwritten with
		/// marker text. The second pair of Append runs must leave those files as they are.
		/// </summary>
		[Fact]
		public void AppendKeepsWhatAnEarlierRunLeft()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			BackupManager.TempPath = bk + "\\";
			// ForceFull is static and stays on for the tests that run later in the same process.
			BackupManager.ForceFull = true;
			IDirectory marketing = new PublicFolder("file://./backofficestorage/example.com/public folders/Marketing/", session, null);
			new BackupManager().Backup(bk + "\\", new MailBox("alice@example.com", session, null), BackupMode.Append, "All");
			new BackupManager().Backup(bk + "\\", marketing, BackupMode.Append, "All");
			string[] kept = { Path.Combine(bk, "alice", "directory.metadata.rbexag"), Path.Combine(bk, "alice", "Inbox", "Welcome.EML.item.rbexag"),
				Path.Combine(bk, "Marketing", "Spring campaign.EML.item.rbexag") };
			foreach (string file in kept)
				File.WriteAllText(file, "kept");

			new BackupManager().Backup(bk + "\\", new MailBox("alice@example.com", session, null), BackupMode.Append, "All");
			new BackupManager().Backup(bk + "\\", marketing, BackupMode.Append, "All");

			foreach (string file in kept)
				Assert.Equal("kept", File.ReadAllText(file));
		}

		[Fact]
		public void WritesMetadataIntoAFolderGivenWithoutSeparator()
		{
			Session session = TestEnvironment.OpenFresh();
			// The target folder is given with no trailing separator, and the metadata file is
			// still expected inside it.
			string bk = Path.Combine(TestEnvironment.NewFolder(), "alice");
			MailBox alice = new MailBox("alice@example.com", session, null);
			alice.Open();

			new MailBoxBackuper().Backup(alice, bk, BackupMode.Append);

			Assert.True(File.Exists(Path.Combine(bk, "directory.metadata.rbexag")));
		}

		[Fact]
		public void OlderBackupReportsAFolderThatFails()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			BackupManager.TempPath = bk + "\\";
			// With the mailbox directory gone, the store has nothing under the mailbox URL. Backup
			// must then raise BackupItemFailed at least once instead of throwing.
			Directory.Delete(TestEnvironment.StorePath("MBX", "alice"), true);
			BackupManager manager = new BackupManager();
			List<string> failed = new List<string>();
			manager.BackupItemFailed += (sender, e) => failed.Add(e.ItemPath);

			manager.Backup(bk + "\\", new MailBox("alice@example.com", session, null), BackupMode.Append, "All");

			Assert.NotEmpty(failed);
		}

		[Fact]
		public void SkipsExcludedFolders()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();

			// The exclusion argument lists names separated by colons. Sent Items gets no backup
			// folder at all, while Inbox still gets its one archive.
			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false, "", "Sent Items:bob");

			Assert.True(session.isBackupSuccess, session.SessionError);
			Assert.False(Directory.Exists(Path.Combine(bk, "Sent Items")));
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Inbox")));
		}

		/// <summary>
		/// An empty object name backs up every public folder or address list. Address lists keep an
		/// LDAP-style CN Href and their displayName as a property. ObjectDoneCount is read after
		/// the address-list run, so it counts that run's objects.
		/// </summary>
		[Fact]
		public void BacksUpEveryPublicFolderAndAddressList()
		{
			Session session = TestEnvironment.OpenFresh();
			string publicBackup = TestEnvironment.NewFolder();
			string listBackup = TestEnvironment.NewFolder();

			TestEnvironment.Backup(session, "Public Folders", "", publicBackup, false);
			Assert.True(session.isBackupSuccess, session.SessionError);
			TestEnvironment.Backup(session, "Address Lists", "", listBackup, false);
			Assert.True(session.isBackupSuccess, session.SessionError);

			Assert.Contains("Spring campaign.EML.item.rbexag", TestEnvironment.ArchiveContents(Path.Combine(publicBackup, "Marketing")).Keys);
			Assert.Contains("Trade fair.EML.item.rbexag", TestEnvironment.ArchiveContents(Path.Combine(publicBackup, "Marketing", "Campaigns")).Keys);
			Assert.Single(TestEnvironment.Archives(Path.Combine(publicBackup, "Support")));
			Metadata list = (Metadata)Metadata.MetadataSerializer.Deserialize(new MemoryStream(
				TestEnvironment.ArchiveContents(Path.Combine(listBackup, "All Users"))["directory.metadata.rbexag"]));
			Assert.Equal("CN=All Users", list.Href);
			Assert.Equal("All Users", list.GetProperty("displayName"));
			Assert.Single(TestEnvironment.Archives(Path.Combine(listBackup, "All Contacts")));
			Assert.Equal(2, session.ObjectDoneCount);
		}

		[Fact]
		public void KeepsTheMembersOfADistributionList()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();

			TestEnvironment.Backup(session, "MailBoxes", "alice\\Contacts", bk, false);

			Assert.False(session.hasBackupErrors, session.BackupErrorMessage);
			Metadata team = TestEnvironment.ItemMetadata(TestEnvironment.ArchiveContents(bk)["Team.EML.item.rbexag"]);
			Assert.Equal("urn:content-classes:group", team.ContentClass);
			string members = team.GetProperty("http://schemas.microsoft.com/mapi/dlmembers");
			// The two strings are member values as the test store holds them, and both must appear
			// in the saved members property.
			Assert.Contains("Ym9iQGV4YW1wbGUuY29t", members);
			Assert.Contains("Y2Fyb2xAZXhhbXBsZS5jb20=", members);
		}

		[Fact]
		public void KeepsTheMapiPropertiesOfATask()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			string status = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/0x00008101";
			// The item's property file overrides the store defaults for content class and MAPI
			// class. The int-typed MAPI property must come back in the metadata as the text 2.
			File.WriteAllText(TestEnvironment.StorePath("MBX", "alice", "Inbox", "Call Bob.EML"), "Subject: Call Bob\r\n\r\n");
			File.WriteAllText(TestEnvironment.StorePath("MBX", "alice", "Inbox", ".Call Bob.EML.props"),
				"DAV:contentclass\tstring\turn:content-classes:task\n"
				+ "http://schemas.microsoft.com/exchange/outlookmessageclass\tstring\tIPM.Task\n"
				+ "urn:schemas:httpmail:subject\tstring\tCall Bob\n"
				+ status + "\tint\t2\n");

			TestEnvironment.Backup(session, "MailBoxes", "alice\\Inbox", bk, false);

			Metadata task = TestEnvironment.ItemMetadata(TestEnvironment.ArchiveContents(bk)["Call Bob.EML.item.rbexag"]);
			Assert.Equal("urn:content-classes:task", task.ContentClass);
			Assert.Equal("IPM.Task", task.MapiClass);
			Assert.Equal("2", task.GetProperty(status));
			Assert.Equal("Call Bob", task.GetProperty("urn:schemas:httpmail:subject"));
			// DAV:href is computed by the store, and DAV:ishidden comes only from the defaults
			// here, since the property file omits it; neither is expected in the saved metadata.
			Assert.Null(task.GetProperty("DAV:href"));
			Assert.Null(task.GetProperty("DAV:ishidden"));
		}

		/// <summary>
		/// GetFolderQuery is static and only builds query text, so no session or store is needed.
		/// Task queries name the task status property, and a date adds a received-date filter with
		/// CAST that is absent without one. With the third argument true the query names the
		/// subject column, and appointment queries exclude instance types of 2 and above.
		/// </summary>
		[Fact]
		public void FolderQueryFollowsContentClassAndDate()
		{
			string task = BackupManager.GetFolderQuery("file://./backofficestorage/example.com/MBX/alice/Tasks", "urn:content-classes:task", false, "2024-01-01T00:00:00Z");
			string message = BackupManager.GetFolderQuery("file://./backofficestorage/example.com/MBX/alice/Inbox", "urn:content-classes:message", false, null);
			string minimal = BackupManager.GetFolderQuery("file://./backofficestorage/example.com/MBX/alice/Inbox", "urn:content-classes:message", true, null);
			string appointment = BackupManager.GetFolderQuery("file://./backofficestorage/example.com/MBX/alice/Calendar", "urn:content-classes:appointment", false, null);

			Assert.Contains("{00062003-0000-0000-C000-000000000046}/0x00008101", task);
			Assert.Contains("\"urn:schemas:httpmail:datereceived\" >= CAST(\"2024-01-01T00:00:00Z\" as 'dateTime')", task);
			Assert.StartsWith(" SELECT \"DAV:href\", \"http://schemas.microsoft.com/exchange/outlookmessageclass\" FROM ", message);
			Assert.DoesNotContain("CAST", message);
			Assert.Contains("\"urn:schemas:httpmail:subject\"", minimal);
			Assert.EndsWith("AND \"urn:schemas:calendar:instancetype\" < 2", appointment);
		}

		[Fact]
		public void IncrementalFromTheCatalogTakesOnlyNewerItems()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			// Two Inbox items get an old received date, so of the Inbox messages only Welcome is
			// newer than the catalog rows.
			AgeInboxExceptWelcome();
			string mdb = Path.Combine(TestEnvironment.NewFolder(), "Backup.mdb");
			using (SqliteConnection db = new SqliteConnection("Data Source=" + mdb))
			{
				db.Open();
				// An SQLite catalog at the path the backup is handed as its database; the Projects
				// folder has no row in it.
				Execute(db, "CREATE TABLE Catalog (ID INTEGER, SetNameID INTEGER, File TEXT, Size INTEGER, Attributes INTEGER, DateStamp TEXT, TrfResult INTEGER, Path TEXT, Filename TEXT)");
				string insert = "INSERT INTO Catalog VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)";
				// Two Inbox rows that differ in DateStamp and TrfResult.
				Execute(db, insert, 1, 1, "Inbox", 10, 0, "2024-01-01", 0, "x", "Inbox1@2024&#4501&#4501T00&#5800&#5800Z.rbexag");
				Execute(db, insert, 2, 1, "Inbox", 10, 0, "2025-01-01", 1, "x", "Inbox1@2025&#4501&#4501T00&#5800&#5800Z.rbexag");
			}

			TestEnvironment.Backup(session, "MailBoxes", "alice", bk + "\\", false, mdb);

			Assert.Equal(new[] { "Welcome.EML.item.rbexag", "directory.metadata.rbexag" },
				TestEnvironment.ArchiveContents(Path.Combine(bk, "Inbox")).Keys.OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal(2, TestEnvironment.ArchiveContents(Path.Combine(bk, "Inbox", "Projects")).Count);
		}

		[Fact]
		public void IncrementalFromTheIniFileTakesOnlyNewerItems()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			AgeInboxExceptWelcome();
			string agent = TestEnvironment.NewFolder();
			// The test creates no Backup.mdb, only an ExchIncremental.ini beside that path, with
			// one date per folder section. The Sent Items date lies after all its items, so that
			// archive holds only metadata. The backup info reports that later date.
			File.WriteAllText(Path.Combine(agent, "ExchIncremental.ini"), "[Inbox]\r\nDate=2024-01-01T00:00:00\r\n[Sent Items]\r\nDate=2030-01-01T00:00:00\r\n");

			TestEnvironment.Backup(session, "MailBoxes", "alice", bk + "\\", false, Path.Combine(agent, "Backup.mdb"));

			Assert.Equal(new[] { "Welcome.EML.item.rbexag", "directory.metadata.rbexag" },
				TestEnvironment.ArchiveContents(Path.Combine(bk, "Inbox")).Keys.OrderBy(n => n, StringComparer.Ordinal));
			Assert.Equal(new[] { "directory.metadata.rbexag" }, TestEnvironment.ArchiveContents(Path.Combine(bk, "Sent Items")).Keys);
			Assert.Contains("BType: Incremental(email/items after 2030-01-01T00:00:00)", session.getBackupInfo());
		}

		[Fact]
		public void ReportsAFailingFolderAndGoesOn()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();
			// bool.Parse rejects the value, so the store's ReadFields throws a FormatException
			// when Welcome's properties are read. The backup must report the Inbox failure and
			// still archive the other folders.
			File.WriteAllText(TestEnvironment.StorePath("MBX", "alice", "Inbox", ".Welcome.EML.props"), "DAV:ishidden\tbool\tperhaps\n");

			TestEnvironment.Backup(session, "MailBoxes", "alice", bk, false);

			Assert.True(session.hasBackupErrors);
			Assert.Contains("Inbox", session.BackupErrorMessage);
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Sent Items")));
			Assert.Single(TestEnvironment.Archives(Path.Combine(bk, "Contacts")));
		}

		[Fact]
		public void CancelStopsARunningBackup()
		{
			Session session = TestEnvironment.OpenFresh();
			string bk = TestEnvironment.NewFolder();

			// initiateBackup returns while the backup runs, and the loop waits for the first
			// counted object so the cancel hits a running backup. After cancelBackup it must be
			// neither running nor successful.
			session.initiateBackup("MailBoxes", "", "", bk, bk, false, 1, "", "");
			while (session.ObjectCount == 0)
				Thread.Sleep(5);
			session.cancelBackup();

			Assert.False(session.isBackupRunning);
			Assert.False(session.isBackupSuccess);
		}

		/// <summary>
		/// The store reports an item's write time as its received date, so ageing these two leaves
		/// Welcome as the only recent Inbox message.
		/// </summary>
		static void AgeInboxExceptWelcome()
		{
			foreach (string name in new[] { "Lunch on Friday.EML", "Quarterly report.EML" })
				File.SetLastWriteTimeUtc(TestEnvironment.StorePath("MBX", "alice", "Inbox", name), new DateTime(2020, 1, 1));
		}

		static void Execute(SqliteConnection db, string sql, params object[] values)
		{
			using (SqliteCommand command = new SqliteCommand(sql, db))
			{
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				command.ExecuteNonQuery();
			}
		}
	}
}
