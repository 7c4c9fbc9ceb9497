using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using ExchangeBackup;

namespace ExchangeBackup.Tests
{
	/// <summary>
	/// The sample world every test starts from: the sample store (stubs/store) copied into the
	/// folder that EXCHANGE_STORE names, the sample directory served by slapd, and a session
	/// opened on them as the backup client opens it.
	/// </summary>
	static class TestEnvironment
	{
		public const string Domain = "example.com";
		public const string User = "administrator";
		public const string Password = "Secret1";

		public static string RepositoryRoot
		{
			get
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!Directory.Exists(Path.Combine(dir, "stubs")))
					dir = Path.GetDirectoryName(dir);
				return dir;
			}
		}

		public static string Store
		{
			get { return Environment.GetEnvironmentVariable("EXCHANGE_STORE"); }
		}

		/// <summary>
		/// Lays the sample store out afresh; with freshDirectory, slapd is also restarted on the
		/// sample LDIF, for tests that change the directory.
		/// </summary>
		public static Session OpenFresh(bool freshDirectory = false)
		{
			if (Directory.Exists(Store))
				Directory.Delete(Store, true);
			Copy(Path.Combine(RepositoryRoot, "stubs", "store"), Store);
			if (freshDirectory)
				Run("bash", Path.Combine(RepositoryRoot, "stubs", "slapd", "start.sh"));
			Session session = new Session();
			session.Open(Domain, Domain, User, Password);
			return session;
		}

		public static string StorePath(params string[] parts)
		{
			return Path.Combine(Store, Domain, Path.Combine(parts));
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "exbt-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
			foreach (string dir in Directory.GetDirectories(from))
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		/// <summary>
		/// Backs up as the client does: initiateBackup, then polling until the thread ends.
		/// </summary>
		public static void Backup(Session session, string type, string node, string backupPath, bool overwrite,
			string mdbPath = "", string excludeList = "")
		{
			session.initiateBackup(type, node, "", backupPath, backupPath, overwrite, 1, mdbPath, excludeList);
			while (session.isBackupRunning)
				Thread.Sleep(50);
		}

		public static void Restore(Session session, string path, bool overwrite)
		{
			session.initiateRestore(path, overwrite);
			while (session.isRestoreRunning)
				Thread.Sleep(50);
		}

		/// <summary>
		/// The dated archives that a backup left in one folder of the backup.
		/// </summary>
		public static string[] Archives(string folder)
		{
			List<string> archives = new List<string>();
			foreach (string file in Directory.GetFiles(folder, "*.rbexag"))
				if (Path.GetFileName(file).Contains("@"))
					archives.Add(file);
			return archives.ToArray();
		}

		/// <summary>
		/// The entries of a zip file, name to bytes, in their order.
		/// </summary>
		public static List<KeyValuePair<string, byte[]>> Entries(Stream zip)
		{
			List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
			{
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					MemoryStream bytes = new MemoryStream();
					using (Stream s = entry.Open())
						s.CopyTo(bytes);
					entries.Add(new KeyValuePair<string, byte[]>(entry.FullName, bytes.ToArray()));
				}
			}
			return entries;
		}

		public static Dictionary<string, byte[]> ArchiveContents(string folder)
		{
			Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
			foreach (string archive in Archives(folder))
				foreach (KeyValuePair<string, byte[]> entry in Entries(File.OpenRead(archive)))
					contents[entry.Key] = entry.Value;
			return contents;
		}

		public static Metadata ItemMetadata(byte[] itemZip)
		{
			return (Metadata)Metadata.MetadataSerializer.Deserialize(new MemoryStream(Entries(new MemoryStream(itemZip))[1].Value));
		}

		public static void Run(string program, string arguments)
		{
			using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
			{
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new InvalidOperationException(program + " " + arguments + " exited with " + p.ExitCode);
			}
		}
	}
}
