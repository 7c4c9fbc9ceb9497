using System;
using System.IO;
using static ExchangeBackup.Metadata;

namespace ExchangeBackup
{
	/// <summary>
	///     Võtab AD adressiraamatu varukoopiad ning serialiseerib need HDD
	/// </summary>
	public class AddressListBackuper : IBackuper
	{
		/// <summary>
		/// Holds no state, so one instance can back up any number of address lists.
		/// </summary>
		public AddressListBackuper(){}

        /// <summary>
        /// Item failed event
        /// </summary>
        public event BackuperItemFailedEventHandler BackupItemFailed;

        /// <summary>
        /// Handlers are called on the caller's thread; a handler that throws propagates out of
        /// Backup.
        /// </summary>
        protected void OnItemFailed(BackuperItemFailedEventArgs e)
        {
            if (null != BackupItemFailed)
            {
               BackupItemFailed(this, e);
            }
        }

		/// <summary>
		/// Võtab varukoopia outlook adressiraamatusse kuuluvast outlook-objektist ning
		/// serialiseerib selle metaandmed metaandmete faili seismiskataloogis.
		/// </summary>
		/// <param name="backupItem">Item from which to take the backup</param>
		/// <param name="storePath">Path on a HDD to serialize backup (metadata file)</param>
		/// <param name="mode">Overwrite or update mode</param>
		public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
		{
			// Null arguments are thrown to the caller; only failures after the path is parsed are
			// reported through BackupItemFailed.
			if (backupItem==null)
				throw new ArgumentNullException("backupItem");

			if (storePath==null)
				throw new ArgumentNullException("storePath");

			DirectoryInfo di;
			try
			{
				// The constructor rejects malformed paths, which are rethrown as ArgumentException
				// with the original as inner exception. With the separator appended, FullName
				// names files inside the folder.
				di = new DirectoryInfo(BackupManager.AppendBS(new DirectoryInfo(storePath).FullName));
			} 
			catch( Exception ex)
			{
				throw new ArgumentException(storePath + " is not valid directory path", "storePath", ex);
			}

			try
            {
                // if directory does not exist, create directory
                if (!di.Exists)
                {
                    di.Create();
                }
                else
                {
                    // existing directories are recreated in overwrite mode
                    if (BackupMode.Overwrite == mode)
                    {
                        // Overwrite mode deletes every file and subfolder under storePath before
                        // recreating it.
                        di.Delete(true);
                        di.Create();
                    }
                }

				//Save metadata
				if(!File.Exists(di.FullName + Configuration.MetaDataFileName + ".rbexag" ) || BackupMode.Overwrite==mode)
				{
					// The metadata file name is the folder's full name plus
					// Configuration.MetaDataFileName plus ".rbexag".
					using(Stream s = File.Create(di.FullName +Configuration.MetaDataFileName + ".rbexag" ))
					{
						MetadataSerializer.Serialize(s, backupItem.Metadata);
					}
				}
            }
            catch (Exception ex)
            {
                // Failures are swallowed here and reported by the item's hierarchy path, so one
                // item does not stop a run.
                BackuperItemFailedEventArgs args = new BackuperItemFailedEventArgs(backupItem.Path, ex);
                OnItemFailed(args);
            }
		}
	}
}
