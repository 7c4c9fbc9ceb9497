// Does the backup client's part and no more: opens a Session and runs one command, polling as a
// client does.
//   Example <fqdn> <domain> <user> <password> list <type> [path]
//   Example <fqdn> <domain> <user> <password> backup <type> <node> <tempPath> <backupPath> [overwrite] [mdbPath] [excludeList]
//   Example <fqdn> <domain> <user> <password> restore <path> [overwrite]
// <type> is "MailBoxes", "Public Folders" or "Address Lists".
using System;
using System.Threading;
using ExchangeBackup;

class Example
{
	static string Arg(string[] args, int i, string otherwise)
	{
		return args.Length > i ? args[i] : otherwise;
	}

	static int Main(string[] args)
	{
		if (args.Length < 6)
		{
			Console.Error.WriteLine("usage: Example <fqdn> <domain> <user> <password> list|backup|restore ...");
			return 2;
		}
		Session session = new Session();
		try
		{
			session.Open(args[0], args[1], args[2], args[3]);
		}
		catch (Exception e)
		{
			Console.WriteLine("Logon failed: " + e.Message);
			Console.WriteLine(session.SessionError);
			return 1;
		}

		switch (args[4])
		{
			case "list":
				session.GetChildNodes(args[5], Arg(args, 6, ""));
				while (session.isProcessRunning)
					Thread.Sleep(100);
				foreach (string node in session.getNodeList)
					Console.WriteLine(node);
				if (session.SessionError != "")
					Console.WriteLine("SessionError: " + session.SessionError);
				return 0;
			case "backup":
				session.initiateBackup(args[5], args[6], "", args[7], args[8], Arg(args, 9, "false") == "overwrite",
					1, Arg(args, 10, ""), Arg(args, 11, ""));
				while (session.isBackupRunning)
					Thread.Sleep(200);
				Console.WriteLine("isBackupSuccess: " + session.isBackupSuccess);
				Console.WriteLine("ObjectCount: " + session.ObjectCount + " ObjectDoneCount: " + session.ObjectDoneCount
					+ " SubObjectCount: " + session.SubObjectCount + " CBackupObject: " + session.CBackupObject);
				Console.WriteLine("hasBackupErrors: " + session.hasBackupErrors + " BackupErrorMessage: " + session.BackupErrorMessage);
				Console.WriteLine("BackupInfo: " + session.getBackupInfo());
				return session.isBackupSuccess ? 0 : 1;
			case "restore":
				session.initiateRestore(args[5], Arg(args, 6, "false") == "overwrite");
				while (session.isRestoreRunning)
					Thread.Sleep(200);
				Console.WriteLine("isRestoreSuccess: " + session.isRestoreSuccess);
				Console.WriteLine("hasRestoreErrors: " + session.hasRestoreErrors + " RestoreErrorMessage: " + session.RestoreErrorMessage);
				Console.WriteLine("RestoreRecoverableError: " + session.RestoreRecoverableError);
				return session.isRestoreSuccess ? 0 : 1;
		}
		Console.Error.WriteLine("unknown command " + args[4]);
		return 2;
	}
}
