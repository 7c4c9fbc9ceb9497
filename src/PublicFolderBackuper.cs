/*
 * Backs up one public folder to a directory on disk. It prepares the store directory and its
 * metadata file, opens an ExOLEDB connection, and lists the content classes found in the folder.
 * For each class it queries the items, filtered by the incremental date from
 * BackupManager.verifyItem, and writes each item as a zipped .rbexag file through
 * BackupManager.BackupItem. SecBackup repeats the per-class item loop with the minimal property
 * list; Backup calls it for classes whose full query returns no rows, and for the remaining
 * classes after an OutOfMemoryException. A failed item is reported through BackupItemFailed and
 * the loop goes on, while folder-level failures are reported and rethrown as BackupException.
 */
namespace ExchangeBackup
{
	using System;
	using System.IO;
	using Stream = System.IO.Stream;
	using System.Collections;
	using System.Runtime.InteropServices;
	using ADODB;
	using CDO;

	public class PublicFolderBackuper : IBackuper
	{
		public PublicFolderBackuper()
		{
		}

		/// <summary>
		/// Backs the BackupItemFailed event through explicit add and remove; BackupManager attaches
		/// its handler just before calling Backup and detaches it afterwards.
		/// </summary>
		private BackuperItemFailedEventHandler itemFailed;

		public event BackuperItemFailedEventHandler BackupItemFailed
		{
			add
			{
				itemFailed += value;
			}
			remove
			{
				itemFailed -= value;
			}
		}

		protected void OnItemFailed(BackuperItemFailedEventArgs e)
		{
			if (null != itemFailed)
			{
				itemFailed(this,e);
			}
		}

		/// <summary>
		/// In Overwrite mode an existing store directory is deleted with all its contents and every
		/// item is rewritten. In other modes an item whose .rbexag file already exists is skipped,
		/// so a rerun only adds items that are missing.
		/// </summary>
		public void Backup(IDirectory backupItem,string storePath,BackupMode mode)
		{
			ADODB.Connection con=new ADODB.Connection();
			ADODB.Recordset rs=new ADODB.Recordset();
			double maxCount=0;
			double conCount=0;
			double itCount=0;
			double curConCount=0;
			string concls="";
			DirectoryInfo storeDirInfo=null;
			string [] strArray=new string[0];

			try
			{
				//对每个folder进行初始准备
				// With the separator appended, FullName names files inside the folder.
				storeDirInfo = new DirectoryInfo(BackupManager.AppendBS(new DirectoryInfo(storePath).FullName));
				if (!storeDirInfo.Exists)
				{
					storeDirInfo.Create();
				}
				else if (BackupMode.Overwrite == mode)
				{
					storeDirInfo.Delete(true);
					storeDirInfo.Create();
				}
				// The folder metadata file is written only when it is missing or the mode is
				// Overwrite.
				if(!File.Exists(storeDirInfo.FullName+Configuration.MetaDataFileName+".rbexag")
					|| BackupMode.Overwrite == mode)
				{
					using(Stream meta=File.Create(storeDirInfo.FullName+Configuration.MetaDataFileName+".rbexag"))
					{
						Metadata.MetadataSerializer.Serialize(meta,backupItem.Metadata);
					}
				}
				

				con.Provider="ExoleDb.DataSource";
				con.Open(backupItem.Path,backupItem.Session.User,backupItem.Session.Password,0);
					
				//得到folder下所有的contentclass
				strArray=GetFolderContentClasses(con,backupItem.Path);
				//计算总数：有contentclass的数目决定
				maxCount=strArray.Length;
				// Progress is counted in content classes: a folder holding notes and appointments
				// gives a SubObjectCount of 2.
				backupItem.Session.SubObjectCount=maxCount;

				//一个目录对应一个contentclass
				string verStr=BackupManager.verifyItem(storePath);
				// verStr is null for a full backup and a date string otherwise; GetFolderQuery
				// adds the datereceived filter only when it is non-null.
				foreach(string tmpStr in strArray)
				{
					string sql=BackupManager.GetFolderQuery(backupItem.Path,tmpStr,false,verStr);
					concls=tmpStr;
					rs.Open(sql,con,ADODB.CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
					// Each opened query overwrites BackupManager.bkTime, so the archive that
					// CommitZipFile builds after Backup returns carries the UTC time of the last
					// query opened.
					BackupManager.bkTime = System.DateTime.UtcNow.ToString();
					// When the full-property query returns no rows, SecBackup runs the same class
					// again with the minimal property list.
					if(rs.EOF)
					{
						rs.Close();
						SecBackup(backupItem,mode,con,concls,curConCount,maxCount,storeDirInfo);
						continue;
					}

					itCount=0;	//初始化当前contentclass下的item数目

					//遍历某contentclass下的item 取得url href							
					rs.MoveFirst();
					while(!rs.EOF)
					{
						// Field 0 is DAV:href and field 1 the outlookmessageclass, the first two
						// columns GetFolderQuery selects; BackupItem skips these two when it
						// copies rs.Fields into the metadata.
						string urlString=rs.Fields[0].Value.ToString();
						string id=rs.Fields[1].Value.ToString();
						// The file name is the last href segment plus ".item", so an href ending
						// in /Msg.EML is stored as Msg.EML.item.rbexag.
						string itemPath=storeDirInfo.FullName+urlString.Substring(urlString.LastIndexOf("/")+1);
						itemPath+=".item";

						CDO.IItem cdoItem=null;
						try
						{
							if(mode==BackupMode.Overwrite || !File.Exists(itemPath+".rbexag"))
							{
								cdoItem=new CDO.ItemClass();
								cdoItem.DataSource.Open(urlString,con,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,null,null);
								// Paths over 248 characters are replaced by longitemN.EML.item,
								// where N comes from the session's LongItemCount, which
								// BackupManager resets for each folder.
								if(itemPath.Length>248)
								{
									itemPath=storeDirInfo.FullName+"longitem"+backupItem.Session.LongItemCount+".EML.item";
									backupItem.Session.LongItemCount++;
								}
								// The backup is written to itemPath plus ".rbexag", the name that
								// the File.Exists check above and the cleanup on failure look for.
								using(Stream s=File.Create(itemPath+".rbexag")) //stream必须在using中
								{
									BackupManager.BackupItem(cdoItem,tmpStr,id,rs.Fields,s,backupItem.Session);
									itCount++ ;
								}
							}
						}
						catch(Exception e1)
						{
							//备份存在问题的item时删除创建好的xml文件
							if(File.Exists(itemPath+".rbexag"))
								File.Delete(itemPath+".rbexag");

							BackuperItemFailedEventArgs ea1=new BackuperItemFailedEventArgs(urlString,e1);
							OnItemFailed(ea1);
						}
						finally
						{
							if(null!=cdoItem)
								if (Marshal.IsComObject(cdoItem)) Marshal.ReleaseComObject(cdoItem);
							// MoveNext sits in finally so that a failing item still advances the
							// cursor instead of looping on the same row.
							rs.MoveNext();

						}//end try
					}//end 遍历当前contentclass下所有item的while循环

					rs.Close();
					itCount=0;
					curConCount ++ ;
				}//end 遍历本folder下所有的contentclass的while循环
			}
			catch(OutOfMemoryException oe)		//内存不足
			{
				backupItem.Session.hasBackupWarning=true;
				string warningMsg="System.Memory.OutofMemoryException in backing up "+backupItem.Path+"retrying backup with minimized objects.";
				backupItem.Session.BackupWarningMessage=warningMsg;
				// After running out of memory, the backup is retried with the reduced query, on the
				// same connection, for the content class that was current when it failed and for
				// every later one.
				for(int i=Math.Max(0,Array.IndexOf(strArray,concls));i<strArray.Length;i++)
					SecBackup(backupItem,mode,con,strArray[i],curConCount,maxCount,storeDirInfo);
				itCount=0;
				curConCount ++ ;
			}
			catch(Exception e0)	//目录级的错误 连接问题或来自IExBpNtSink接口的错误
			{
				BackuperItemFailedEventArgs ea0=new BackuperItemFailedEventArgs(backupItem.Path,e0);
				OnItemFailed(ea0);
				// BackupManager's recursive procedure catches this, reports it again under the
				// root path and skips the zip commit and the subfolders of this item.
				throw new BackupException("Failed to backup "+backupItem.Path,e0);
			}
			finally//	清理战场
			{
				try
				{
					// Closing and COM release errors are swallowed so they cannot hide the outcome
					// of the backup itself.
					if(System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen)==con.State)
						con.Close();

					if(System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen)==rs.State)
						rs.Close();

					if (Marshal.IsComObject(con)) Marshal.ReleaseComObject(con);
					if (Marshal.IsComObject(rs)) Marshal.ReleaseComObject(rs);
				}
				catch(Exception e5)	//close部分不记log
				{
				}
			}//end finally
		}

		/// <summary>
		/// Runs one content class on the caller's connection and leaves it open, because Backup
		/// closes it in its own finally. Failures are reported, not rethrown, so the caller's loop
		/// over classes continues.
		/// </summary>
		public void SecBackup(IDirectory backupItem,BackupMode mode,ADODB.Connection connection,string contentClass,double curConCount,double conLength,DirectoryInfo di)
		{
			double itCount = 0;
			double conCount = 0;
			ADODB.Recordset rs = new ADODB.Recordset();

			try
			{
				// The incremental date is looked up again from the store directory path, and the
				// query asks only for the minimal property list (minMessage true).
				string verStr=BackupManager.verifyItem(di.FullName);
				string sql=BackupManager.GetFolderQuery(backupItem.Path,contentClass,true,verStr);
				rs.Open(sql,connection,ADODB.CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
				BackupManager.bkTime = System.DateTime.UtcNow.ToString();
				if(rs.EOF)
				{
					rs.Close();
					return;
				}
				itCount=0;
								
				//遍历某contentclass下的item 取得url href	
				rs.MoveFirst();
				while(!rs.EOF)
				{
					string urlString = rs.Fields[0].Value.ToString();
					string id=rs.Fields[1].Value.ToString();
					string itemPath = di.FullName+urlString.Substring(urlString.LastIndexOf("/")+1);
					itemPath+=".item";
								
					CDO.IItem cdoItem=null;
					try
					{
						if(mode==BackupMode.Overwrite || !File.Exists(itemPath+".rbexag"))
						{
							cdoItem=new CDO.ItemClass();
							cdoItem.DataSource.Open(urlString,connection,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,null,null);
							if(itemPath.Length>248)
							{
								itemPath=di.FullName+"longitem"+backupItem.Session.LongItemCount+".EML.item";
								backupItem.Session.LongItemCount++;
							}
							using(Stream s=File.Create(itemPath+".rbexag"))
							{
								BackupManager.BackupItem(cdoItem,contentClass,id,rs.Fields,s,backupItem.Session);
								itCount ++ ;
							}
						}
					}
					catch(Exception e1)
					{
						if(File.Exists(itemPath+".rbexag"))					//备份异常项目时删除xml文件避免xml文件不完整
							File.Delete(itemPath+".rbexag");
							
						BackuperItemFailedEventArgs ea1=new BackuperItemFailedEventArgs(urlString,e1);
						OnItemFailed(ea1);
					}
					finally									//	清理战场
					{
						if(null!=cdoItem)
							if (Marshal.IsComObject(cdoItem)) Marshal.ReleaseComObject(cdoItem);
						rs.MoveNext();
					}//end try
				}//end 遍历整个contentclass下数据的while循环
				rs.Close();
			}
			catch(Exception e2)
			{
				BackuperItemFailedEventArgs ea2=new BackuperItemFailedEventArgs(backupItem.Path,e2);
				OnItemFailed(ea2);
			}
			finally
			{
				try
				{
					if(System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen)==rs.State)
						rs.Close();
					if (Marshal.IsComObject(rs)) Marshal.ReleaseComObject(rs);
				}
				catch(Exception e5)	//	close部分不记log
				{
				}
			}
		}
						
		//<summary>从public folder中得到contentclass SQL语句 先遍历文件夹下面的文件数目 然后得到contentclass</summary>
		private string[] GetFolderContentClasses(ADODB.Connection connection,string backupPath)
		{
			//	1     读取backupPath目录下文件的栏位
			string sql="";
			// GROUP BY yields one row per content class; only field 1, the class name, is kept.
			sql+=" SELECT \"DAV:visiblecount\", \"DAV:contentclass\"";
			sql+=" FROM \""+backupPath+"\"";
			sql+=" WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False";
			sql+=" GROUP BY \"DAV:contentclass\"";
					
			//	2     创建接受容器
			ArrayList items=new System.Collections.ArrayList();

			//	3     执行SQL检索
			ADODB.Recordset rs=new	ADODB.Recordset();
			rs.Open(sql,connection,ADODB.CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
			// An empty folder gives an empty array, so Backup's class loop does nothing and only
			// the metadata file is written.
			bool isEmpty = rs.EOF;

			if(!isEmpty)
			{
				//	4     填充容器
				rs.MoveFirst();
				while(!rs.EOF)
				{
					items.Add(rs.Fields[1].Value.ToString());
					rs.MoveNext();
				}
			}
			rs.Close();
			if (Marshal.IsComObject(rs)) Marshal.ReleaseComObject(rs);//	清理战场
			return (string[])(items.ToArray(typeof(string)));
		}
	}
}
