/*
 * Contract for backing up a directory to a store path, with item failures reported by event.
 */
namespace ExchangeBackup
{
	public interface IBackuper
	{
		void Backup(IDirectory backupItem, string storePath, BackupMode mode);

		event		BackuperItemFailedEventHandler BackupItemFailed;
	}

	public enum BackupMode
	{
		Append = 0,
		Overwrite = 1
	}
}
