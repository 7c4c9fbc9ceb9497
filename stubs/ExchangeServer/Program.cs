// Stand-in for the mail server's network services: one console process that serves WebDAV
// (SEARCH, PROPPATCH on http://localhost/exchange/<alias>/... and /public/...) and SMTP delivery
// into the recipients' Inboxes, over the mail store of the MailStore stand-in (ADODB, CDO).
// Settings (environment variables): EXCHANGE_STORE names the folder that stands for
// file://./backofficestorage/ (read by the MailStore stand-in), EXCHANGE_HTTP_PORT (default 80),
// EXCHANGE_SMTP_PORT (default 25).
// Start it (from the repository root, after dotnet build of this project):
//   EXCHANGE_STORE=/path MONO_IOMAP=all mono stubs/ExchangeServer/bin/Debug/net48/ExchangeServer.exe &
// It prints one line when it listens and runs until killed.
using System;
using System.IO;
using System.Threading;

namespace ExchangeServer
{
	public static class Program
	{
		public const string StoreRoot = "file://./backofficestorage/";

		// The store is used by one request at a time.
		public static readonly object StoreLock = new object();

		public static int Main(string[] args)
		{
			int httpPort = Setting("EXCHANGE_HTTP_PORT", 80);
			int smtpPort = Setting("EXCHANGE_SMTP_PORT", 25);

			WebDav webDav = new WebDav(httpPort);
			Smtp smtp = new Smtp(smtpPort);
			webDav.Start();
			smtp.Start();
			Console.WriteLine("ExchangeServer listening: http://localhost:" + httpPort + "/ and SMTP port " + smtpPort + ", store " + Environment.GetEnvironmentVariable("EXCHANGE_STORE"));

			new Thread(smtp.Run) { IsBackground = true }.Start();
			webDav.Run();
			return 0;
		}

		private static int Setting(string name, int defaultValue)
		{
			string value = Environment.GetEnvironmentVariable(name);
			if (string.IsNullOrEmpty(value))
				return defaultValue;
			return int.Parse(value);
		}

		// The store folder directly under EXCHANGE_STORE that holds the given path below it
		// (matched without regard to case), or null.
		public static string FindDomain(string pathBelowDomain)
		{
			string store = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
			foreach (string domainDir in Directory.GetDirectories(store))
			{
				string dir = domainDir;
				foreach (string segment in pathBelowDomain.Split('/'))
				{
					dir = FindChild(dir, segment);
					if (dir == null)
						break;
				}
				if (dir != null)
					return Path.GetFileName(domainDir);
			}
			return null;
		}

		// The name of the store folder of a mail domain (matched without regard to case), or null.
		public static string DomainFolder(string domain)
		{
			string dir = FindChild(Environment.GetEnvironmentVariable("EXCHANGE_STORE"), domain);
			return dir == null ? null : Path.GetFileName(dir);
		}

		private static string FindChild(string dir, string name)
		{
			foreach (string child in Directory.GetDirectories(dir))
			{
				if (string.Equals(Path.GetFileName(child), name, StringComparison.OrdinalIgnoreCase))
					return child;
			}
			return null;
		}
	}
}
