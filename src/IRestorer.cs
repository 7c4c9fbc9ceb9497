/*
 * Contract for writing one backed-up directory back to its store. In the implementations shown,
 * Init supplies the backup path, metadata and session, and must run before any other member.
 */
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for IRestorer.
	/// </summary>
	public interface IRestorer
	{
		void Init(string backupPath, Metadata metadata, Session session);

		void Restore(RestoreMode mode);
	
		bool DirectoryExist();

		void CreateDirectory();
		
		event RestorerItemFailedEventHandler RestoreItemFailed;

		Metadata Metadata{get;}
	}

	public enum RestoreMode
	{
		Append = 0,
		Overwrite = 1
	}
}
