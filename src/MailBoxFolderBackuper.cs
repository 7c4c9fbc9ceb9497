using System;
using System.IO;
using Stream = System.IO.Stream;
using ADODB;
using CDO;

namespace ExchangeBackup
{
	/// <summary>
	/// Backups a mailbox folder structure.
	/// </summary>
	public class MailBoxFolderBackuper: IBackuper
	{     
		/// <summary>
		/// Event handler for a failling item (=folder) during backup
		/// </summary>
		public event BackuperItemFailedEventHandler BackupItemFailed;
 
		/// <summary>
		/// OnItemFailed event handler
		/// </summary>
		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if( null != BackupItemFailed )
			{
				BackupItemFailed( this, e );
			}
		}  

		/// <summary>
		/// Backup method implementing IBackuper interface.
		/// </summary>
		/// <param name="backupItem">The IDirectory object (=folder) to backup</param>
		/// <param name="storePath">The stor path where to store the data object</param>
		/// <param name="mode">Actual backup mode</param>
		public void Backup( IDirectory backupItem, string storePath, BackupMode mode )
		{  

			// Connection and recordset are created before the try so the finally block can always
			// close and release them.
			Connection conn = new ConnectionClass();
			Recordset rs = new RecordsetClass();
			bool hasBackedUpItem = false;
			double conCount = 0;
			double conLength = 0;
			double curConCount = 0;
			double curCTCount = 0;
			string curCC = "";
			
			DirectoryInfo di = null;
			string[] contentClasses = new string[0];

			try
			{	
				// With the separator appended, FullName names files inside the folder.
				di = new DirectoryInfo( BackupManager.AppendBS(new DirectoryInfo(storePath).FullName) );

				// construct the directory structure as IDirectoy structure
				if (di.Exists != true ) 
				{
					di.Create();
				}
				else
				{
					// Overwrite mode wipes the whole store directory, files and subfolders alike,
					// before the items are written again.
					if (mode == BackupMode.Overwrite)
					{
						di.Delete(true);
						di.Create();
					}
				}		 

				// save the metadata properties
				if ( File.Exists(di.FullName + Configuration.MetaDataFileName+".rbexag") == false 
				     || mode == BackupMode.Overwrite)
				{
					using(Stream s = File.Create(di.FullName + Configuration.MetaDataFileName+".rbexag")) 
					{
						Metadata.MetadataSerializer.Serialize(s, backupItem.Metadata);	
					}
				} 				

				string strBackupPath = backupItem.Path;
						
				conn.Provider = "ExoleDb.DataSource";
				// The folder path serves as the data source, opened with the session's user and
				// password through the Exchange OLE DB provider.
				conn.Open(strBackupPath, backupItem.Session.User, backupItem.Session.Password, 0);		

				// first determine the content classes available in the given folder
				contentClasses = this.GetFolderContentClasses(conn, backupItem.Path);
			
				// now backup the folder content

				//for percentage output
				conCount = contentClasses.Length;
				// The number of content classes is used as the sub-object count for percentage
				// output, not the number of items.
				backupItem.Session.SubObjectCount = conCount;

				//get additional properties to query
				string vFlds = BackupManager.verifyItem(storePath);

				foreach (string contentClass in contentClasses)
				{
					hasBackedUpItem = false;

					//for percentage output
					curCC = contentClass;
					
					string szQuery = BackupManager.GetFolderQuery(backupItem.Path, contentClass, false, vFlds);

					rs.Open(szQuery, conn, CursorTypeEnum.adOpenForwardOnly, 
								LockTypeEnum.adLockUnspecified, 0);  

					BackupManager.bkTime = System.DateTime.UtcNow.ToString();

					// An empty result for a content class falls back to SecBackup, which runs the
					// query again with the third argument true.
					if( rs.EOF )
					{
						//The file does not exist
						rs.Close();

						SecBackup(backupItem, mode, conn, curCC, curCTCount, conCount, di);
					}
					else
					{  
						//jump thru back&forth wasnt working, so... have to set counter
						conLength = 0;
						// Move thru the classes
						for(rs.MoveFirst();!rs.EOF;rs.MoveNext())
						{					
							// file (url) management
							string szFolderAndFile = rs.Fields[0].Value.ToString();
							string ctClass = rs.Fields[1].Value.ToString();
							string szPath = di.FullName + szFolderAndFile.Substring(szFolderAndFile.LastIndexOf("/") + 1);
							szPath += ".item";		
							
							CDO.IItem _item = null;

							try
							{
								// An existing item file is skipped unless the mode is Overwrite,
								// so re-runs in other modes only add items that are not yet on
								// disk.
								if (!(mode != BackupMode.Overwrite && File.Exists(szPath + ".rbexag")))
								{
									_item = new CDO.ItemClass();
									_item.DataSource.Open(szFolderAndFile, conn, ConnectModeEnum.adModeRead, 
											RecordCreateOptionsEnum.adOpenRecordUnspecified, 
											RecordOpenOptionsEnum.adOpenSource, 
											null, null);

									// Paths over 248 characters are replaced by a numbered name;
									// the session counter keeps these names unique across folders,
									// e.g. longitem0.EML.item, then longitem1.EML.item.
									if (szPath.Length > 248)
									{
										szPath = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
										backupItem.Session.LongItemCount = backupItem.Session.LongItemCount + 1;
									}
									// The data is written to the path plus ".rbexag", the name that
									// the existence check above and the cleanup below look at.
									using (Stream s = System.IO.File.Create(szPath + ".rbexag"))
									{
										BackupManager.BackupItem(_item, curCC, ctClass, rs.Fields, s, backupItem.Session);
										curConCount++;
										hasBackedUpItem = true;
									}
								}
							}
							catch (System.Exception ex1)
							{										
								// A failed item is reported through the event and the loop goes on
								// with the next row, so one bad item does not end the folder
								// backup.
								if (System.IO.File.Exists(szPath + ".rbexag"))
									System.IO.File.Delete(szPath + ".rbexag");

								BackuperItemFailedEventArgs e = new BackuperItemFailedEventArgs("File Exception123 " + szFolderAndFile , ex1);
								OnItemFailed( e );
									
							}
							finally
							{			
								// cleanup cdo anyhow
								if (null != _item)
									if (System.Runtime.InteropServices.Marshal.IsComObject(_item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_item);											
							}
						}//end for
						rs.Close();

						// The item counter is reset and the content class counter advanced only
						// after a class that returned rows.
						curConCount = 0; curCTCount++;
					}

				}//outer for
				
			}
			catch (System.OutOfMemoryException exOM)
			{
				backupItem.Session.hasBackupWarning = true;
				string msg = "System.Memory.OutofMemoryException in backing up " + backupItem.Path;
				msg = msg + "retrying backup with minimized objects.";
				backupItem.Session.BackupWarningMessage = msg;
				// The reduced query is run for the content class that failed and for every later one.
				for (int i = Math.Max(0, Array.IndexOf(contentClasses, curCC)); i < contentClasses.Length; i++)
					SecBackup(backupItem, mode, conn, contentClasses[i], curCTCount, conCount, di);
				curConCount = 0; curCTCount++;
			}
			catch (System.Exception ex)
			{
				BackuperItemFailedEventArgs e = new BackuperItemFailedEventArgs( backupItem.Path, ex );
				OnItemFailed( e );
				// Backup for this object failed. 
				throw new BackupException("Failed to backup " + backupItem.Path, ex);
			}	
			finally
			{	
				// Cleanup errors are swallowed so they cannot hide the exception that is already
				// leaving the method.
				try 
				{
					// Clean Up various COM objects
					if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == conn.State)
						conn.Close();

					if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
						rs.Close();
					
					if (System.Runtime.InteropServices.Marshal.IsComObject(conn)) System.Runtime.InteropServices.Marshal.ReleaseComObject(conn);
					if (System.Runtime.InteropServices.Marshal.IsComObject(rs)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
				}
				catch (Exception)
				{
				}
			}
		}


		/// <summary>
		/// Backup the a mailbox folder structure with a new session.
		/// </summary>
		/// <param name="backupItem">The IDirectory object (=folder) to backup</param>
		/// <param name="mode">Actual backup mode</param>
		/// <param name="connection">Used exchange connection</param>
		/// <param name="contentClass">Exchange Server content class (e.g. Exchange.Contact)</param>
		/// <param name="di">The store directory where to store the data objects</param>


		public void SecBackup( IDirectory backupItem, BackupMode mode, 
					ADODB.Connection connection, string contentClass,
					double curConCount, double conLength, DirectoryInfo di)
		{
			double curCTCount = 0;
			Recordset rs = new RecordsetClass();
								
			try
			{
								// extra props
				string vFlds = BackupManager.verifyItem(di.FullName);
				string szQuery = BackupManager.GetFolderQuery(backupItem.Path, contentClass, true, vFlds);

				rs.Open(szQuery, connection, CursorTypeEnum.adOpenForwardOnly, 
							LockTypeEnum.adLockUnspecified, 0);  

				// No rows means nothing to back up for this class; the method returns quietly and
				// the finally block still releases the recordset.
				if( rs.EOF )
				{
					// The file does not exist
					rs.Close();
					return;
				}
				else
				{ 
					//jump thru back&forth wasnt working, so... have to set counter
					curCTCount = 0;
					// Move thru the classes
					for(rs.MoveFirst();!rs.EOF;rs.MoveNext())
					{					
						// file (url) management
						string szFolderAndFile = rs.Fields[0].Value.ToString();
						string ctClass = rs.Fields[1].Value.ToString();
						string szPath = di.FullName + szFolderAndFile.Substring(szFolderAndFile.LastIndexOf("/") + 1);
						szPath += ".item";

						// changed for percentage log
						BackupManager.bkTime = System.DateTime.UtcNow.ToString();

						CDO.IItem _item = null;

						try
						{
							if (!(mode != BackupMode.Overwrite && File.Exists(szPath + ".rbexag")))
							{
								_item = new CDO.ItemClass();
								_item.DataSource.Open(szFolderAndFile, connection, 
									ConnectModeEnum.adModeRead, 
									RecordCreateOptionsEnum.adOpenRecordUnspecified, 
									RecordOpenOptionsEnum.adOpenSource, 
									null, null);
								if (szPath.Length > 248)
								{
									szPath = di.FullName + "longitem" + backupItem.Session.LongItemCount + ".EML.item";
									backupItem.Session.LongItemCount = backupItem.Session.LongItemCount + 1;
								}
								using (Stream s = System.IO.File.Create(szPath + ".rbexag"))
								{
									// The caller's content class goes to BackupItem together with
									// the per-row class read from the second field.
									BackupManager.BackupItem(_item, contentClass, ctClass, rs.Fields, s, backupItem.Session);

									curCTCount++;
								}
							}

						}
						catch (System.Exception exx)
						{										
							if (System.IO.File.Exists(szPath + ".rbexag"))
								System.IO.File.Delete(szPath + ".rbexag");

							BackuperItemFailedEventArgs e = new BackuperItemFailedEventArgs( szFolderAndFile, exx );
							OnItemFailed( e );
						}
						finally
						{			
							// cleanup cdo anyhow
							if (null != _item)
								if (System.Runtime.InteropServices.Marshal.IsComObject(_item)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_item);
											
						}
					}//end for
					rs.Close();
				}

			}
			catch (System.Exception ex)
			{
				BackuperItemFailedEventArgs e = new BackuperItemFailedEventArgs( backupItem.Path, ex );
				OnItemFailed( e );

				// Backup for this object failed. 
				throw new BackupException("Failed to backup " + backupItem.Path, ex);
			}	
			finally
			{	
				try 
				{
					// Clean Up various COM objects		
					if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == rs.State)
						rs.Close();
					
					if (System.Runtime.InteropServices.Marshal.IsComObject(rs)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);
				}
				catch (Exception)
				{
				}
			}
		}

	
		/// <summary>
		/// Gets the content classes of the given folder.
		/// </summary>
		/// <param name="connection">The datasource connection</param>
		/// <param name="backupPath">The path to the mailbox folder</param>
		/// <returns>An string array containing the content classes of items within the given folder </returns>
		private string[] GetFolderContentClasses(ADODB.Connection connection, string backupPath)
		{		
			string query = "";
			
			query = query + " SELECT \"DAV:visiblecount\", \"DAV:contentclass\"";
			query = query + " FROM \"" + backupPath + "\"";
			query = query + " WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False";
			query = query + " GROUP BY \"DAV:contentclass\"";

			System.Collections.ArrayList temp = new System.Collections.ArrayList();
			Recordset rs = new RecordsetClass();

			rs.Open(query, connection, CursorTypeEnum.adOpenForwardOnly, 
						LockTypeEnum.adLockUnspecified, 0);  


			if (rs.EOF == false)
			{
				for(rs.MoveFirst();rs.EOF == false;rs.MoveNext())
				{
						// The second column holds the content class; the first column is the
						// visible count, which is not used.
						temp.Add(rs.Fields[1].Value.ToString());
				}
			}
			
			rs.Close();
			if (System.Runtime.InteropServices.Marshal.IsComObject(rs)) System.Runtime.InteropServices.Marshal.ReleaseComObject(rs);

			return (string[])temp.ToArray(typeof(string));
		}


	}
}
