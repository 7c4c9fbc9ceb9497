using System;
using System.IO;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using CDO;
using static ExchangeBackup.Metadata;

namespace ExchangeBackup
{
    /// <summary>
    ///     Võtab MailBoxi varukoopiad ning serialiseerib need HDD 
    /// </summary>
    public class MailBoxBackuper : IBackuper
    {
        /// <summary>
        /// Holds no state, so one instance can back up any number of mailboxes.
        /// </summary>
        public MailBoxBackuper()
        {}

        /// <summary>
        /// Item failed event
        /// </summary>
        public event BackuperItemFailedEventHandler BackupItemFailed;

        protected void OnItemFailed(BackuperItemFailedEventArgs e)
        {
            if (null != BackupItemFailed)
            {
                BackupItemFailed(this, e);
            }
        }

        /// <summary>
        /// Võtab varukoopia postkastist
        /// ning serialiseerib selle metaandmed .rbexag faili seismiskataloogis.
        /// </summary>
        /// <param name="backupItem">Item from which to take the backup</param>
        /// <param name="storePath">Path on a HDD to serialize backup (metadata file)</param>
        /// <param name="mode">Overwrite or update mode</param>
        public void Backup(IDirectory backupItem, string storePath, BackupMode mode)
        {
            // Null arguments are thrown to the caller; only failures after the path is parsed are
            // reported through BackupItemFailed.
            if (backupItem == null)
                throw new ArgumentNullException("backupItem");

            if (storePath == null)
                throw new ArgumentNullException("storePath");

            DirectoryInfo di;
            try
            {
                // The constructor rejects malformed paths, which are rethrown as ArgumentException
                // with the original as inner exception. With the separator appended, FullName
                // names files inside the folder.
                di = new DirectoryInfo(BackupManager.AppendBS(new DirectoryInfo(storePath).FullName));    
            }
            catch (Exception ex)
            {
                throw new ArgumentException(storePath + " is not valid directory path", "storePath", ex);
            }
            
            try
            {
                // if directory does not exit, create directory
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
					using(Stream s = File.Create(di.FullName + Configuration.MetaDataFileName + ".rbexag" ))
					{
						MetadataSerializer.Serialize(s, backupItem.Metadata);
					}
				}

            } 
            catch(Exception ex)
            {
                // di is always assigned here, since a failed DirectoryInfo construction has
                // already thrown. The reported path is the disk path, unlike AddressListBackuper,
                // which reports the item path.
                BackuperItemFailedEventArgs args = new BackuperItemFailedEventArgs(di.FullName + Configuration.MetaDataFileName, ex);
                OnItemFailed(args);
            }
        }
   }
}
