using System;
using System.Diagnostics;
using System.IO;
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
