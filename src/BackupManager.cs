using System;
using System.Net;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using ICSharpCode.SharpZipLib.Checksums;
using ICSharpCode.SharpZipLib.Zip;
using Xceed.Zip;
using Xceed.FileSystem;
using ADODB;
using CDO;
using System.IO;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using System.Xml.XPath;
using System.Xml.Xsl;
using ExchangeBackup;
using System.DirectoryServices;
namespace ExchangeBackup
{
	/// <summary>
	/// BackupManager handles the actual backup procedure at the backup item level.
	/// Backup item here is not an Exchange item. Rather it is an abstract module
	/// that groups exchange items/folders, etc.
	/// </summary>
	public class BackupManager
	{
		[DllImport("kernel32", SetLastError = true)]
		static extern int WritePrivateProfileString(String section, String key, String value, String fileName);
		[DllImport("kernel32", SetLastError = true)]
		static extern int WritePrivateProfileString(String section, String key, int value, String fileName);
		[DllImport("kernel32", SetLastError = true)]
		static extern int WritePrivateProfileString(String section, int key, string value, String fileName);
		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(String section, String key, String defaultValue, StringBuilder result, int size, String fileName);
		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(String section, int key, String defaultValue, [MarshalAs(UnmanagedType.LPArray)] byte[] result, int size, String fileName);
		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(int section, String key, String defaultValue, [MarshalAs(UnmanagedType.LPArray)] byte[] result, int size, String fileName);


		static ZipEvents ze=new ZipEvents();
		static string _ClientDB="";
		static string _TempPath="";
		static string _excludeList="";
		static string _bInformation="";
		static int ZipLimit = 1000;
		static int IncLimit = 0; //limits the number of emails to be filtered for incremental backup
		static bool Exch2007 = false; //flag to private the type of destination exchange
		static bool bForceFull=false; //disable incremental function

		
		private BackuperItemFailedEventHandler itemFailedHandler ;
		private string _vdObjectStr = "";

		/// <summary>
		/// Constructor
		/// </summary>
		public BackupManager()
		{
			itemFailedHandler = new BackuperItemFailedEventHandler( backuper_BackupItemFailed ) ;
			// ze is shared by every instance, so its handlers are taken off before they are added.
			ze.ItemException-=new ItemExceptionEventHandler(ze_ItemException);
			ze.ItemException+=new ItemExceptionEventHandler(ze_ItemException);
			ze.ByteProgression-=new ByteProgressionEventHandler(ze_ByteProgression);
			ze.ByteProgression+=new ByteProgressionEventHandler(ze_ByteProgression);
		}

		
		//proprietes 
		public static string ClientDB
		{
			get { return _ClientDB; } set { _ClientDB = value; }
		}
		public static bool isExch2007
		{
			get { return Exch2007; } set { Exch2007 = value; }
		}
		public static bool ForceFull
		{
			get { return bForceFull; } set { bForceFull = value; }
		}
		
		public static long SetID
		{
			get { return _SetID; } set { _SetID = value; }
		}
		public static string TempPath
		{
			get { return _TempPath; } set { _TempPath = value; }
		}
		public static string bkTime
		{
			get { return _bkTime; } set { _bkTime = value; }
		}
		public static string ExcludeList
		{
			get { return _excludeList; } set { _excludeList = value; }
		}

		public static int ZipMaxLimit
		{
			get { return ZipLimit; } set { ZipLimit = value; }
		}
		public static int IncrementScanLimit
		{
			get { return IncLimit; } set { IncLimit = value; }
		}
		public static string BackupInfo
		{
			get { return _bInformation; } set { _bInformation = value; }
		}

		#region events handling

		/// <summary>
		/// Raised when an item fails to back up.
		/// </summary>
		public event BackuperItemFailedEventHandler BackupItemFailed;

		#endregion

		#region public method

		/// <summary>
		/// Backup one Exchange Backup Item to path.
		/// </summary>
		/// <param name="backupPath">Path to put the backup item</param>
		/// <param name="backupItem">the Backup Item to backup</param>
		/// <param name="mode">backup mode</param>
		public void Backup( string backupPath , IDirectory backupItem , BackupMode mode , string BackupType) 
		{
			userCancel = false ;
			BackupRecursiveProc( backupPath , backupItem , mode ,BackupType);
		}

		#endregion

		#region private method

		/// <summary>
		/// The real recursive procedure to implement backup logic.
		/// </summary>
		/// <param name="currentLevelPath">Current path for backup</param>
		/// <param name="backupItem">Backup item under backup</param>
		/// <param name="mode">Backup Mode</param>
		/// <param name="BackupType">Backup type (email or other type)</param>
		private void BackupRecursiveProc( string currentLevelPath , IDirectory backupItem , BackupMode mode ,string BackupType)
		{
			try
			{
				string backupItemPath = currentLevelPath + backupItem.Name + @"\" ;
				backupItem.Open() ;

				// Get a backuper for backupitem and backup backupitem
				IBackuper backuper = GetBackuper( backupItem.Metadata ) ;
				backuper.BackupItemFailed += itemFailedHandler ;
				backuper.Backup( backupItem , backupItemPath , mode ) ;
				backuper.BackupItemFailed -= itemFailedHandler ;
				
				// recursively back the subitems
				if (BackupType=="All")
				{
					foreach( IDirectory subItems in backupItem.GetDirectories() )
					{
						BackupRecursiveProc( backupItemPath, subItems , mode ,BackupType) ;
					}
				}

			}
			catch( Exception e )
			{
				OnItemFailed( new BackuperItemFailedEventArgs( backupItem.Path , e ) );
			}
		}
		/// <summary>
		/// The main backup routine used for both full and incremental backup.
		/// </summary>
		/// <param name="backupPath">destination path (temporal path)</param>
		/// <param name="backupItem">backupItem under process</param>
		/// <param name="mode">the backup mode</param>
		public void ExBackup( string backupPath , IDirectory backupItem , BackupMode mode)
		{
			userCancel = false ;
			ExBackupRecursiveProc( backupPath, backupItem, mode ,backupItem.Name,"");
		}

		/// <summary>
		/// this procedure resembles backuprecursiveproc except it instantiate specific backupers for backing up folder and/or items
		///		depending if it is an peritem or periodical backup. One emphasize is on handling incremental back up mode.
		/// </summary>
		/// <param name="currentLevelPath">destination path (temporal path)</param>
		/// <param name="backupItem">backupItem under process</param>
		/// <param name="mode">backup mode</param>
		/// <param name="rootPath">the root folder (discussed in the Backupers.GetItemCollection</param>
		private void ExBackupRecursiveProc( string currentLevelPath 
            , IDirectory backupItem , BackupMode mode, string rootPath ,string SubPath)
		{
			IBackuper backuper;
			try
			{
				long ItemCount=1;
				// Excluded folders are skipped together with their whole subtree, because
				// recursion happens only inside this block.
				if (!isExcluded(backupItem))
				{
					backupItem.Session.CBackupObject = rootPath;
					backupItem.Session.SubObjectCount = 1;
					backupItem.Session.SubObjectDoneCount = 0;
					backupItem.Session.LongItemCount = 0;
				
					string backupItemPath = AppendBS(currentLevelPath);
					backupItem.Open() ;
					
					//to calculate the number of folders under the backup item
					IDirectories subItems= backupItem.GetDirectories();
					IEnumerator SubItemsEnum = subItems.GetEnumerator();
					// ObjectSet 0 means the folder tree has not been counted yet; the count is
					// done once per session and ObjectSet is then set to 2 so later levels skip
					// it.
					if (backupItem.Session.ObjectSet==0) 
					{
						while (SubItemsEnum.MoveNext())
						{
							// ItemCount starts at 1 for the folder itself, so a folder with 3
							// subfolders adds 4 to ObjectCount.
							ItemCount++;
						}
						// The same enumerator is reused for the recursion loop below, so it must
						// be rewound after counting.
						SubItemsEnum.Reset(); //reset to the beginning for next loop
						backupItem.Session.ObjectCount=backupItem.Session.ObjectCount + ItemCount;
						backupItem.Session.ObjectSet = 2;
					}
					
					// Get a backuper for backupitem and backup backupitem
					backuper = GetBackuper( backupItem.Metadata ) ;
					backuper.BackupItemFailed += itemFailedHandler ;
					backuper.Backup( backupItem , backupItemPath , mode ) ;
					backuper.BackupItemFailed -= itemFailedHandler ;

					// All .rbexag files the backuper left in this folder's path are packed into
					// one dated archive before descending into subfolders, which keep their own
					// paths.
					CommitZipFile(backupItemPath , backupItem.Name , true , 1); 
					if (backupItem.Session.SubObjectDoneCount==0)
					{
						backupItem.Session.SubObjectDoneCount = 1;
					}

					if (backupItem.Session.ObjectSet==2) // if the folder and subfolders have been scanned for objects
					{
						if (backupItem.Session.ObjectDoneCount==0)
						{
							backupItem.Session.ObjectDoneCount=backupItem.Session.ObjectDoneCount + 1;
						}
						// ObjectDoneCount is bumped once per distinct SubPath; _vdObjectStr keeps
						// only the last one seen, and an empty SubPath always matches because
						// IndexOf("") is 0.
						if (_vdObjectStr.IndexOf(SubPath)<0)
						{
							backupItem.Session.ObjectDoneCount=backupItem.Session.ObjectDoneCount + 1;
							_vdObjectStr = SubPath;
						}
					}

					// recursively back the subitems
					while (SubItemsEnum.MoveNext())
					{
						// LongItemCount is reset per subfolder so each folder's item count starts
						// at zero.
						backupItem.Session.LongItemCount=0;
						IDirectory subDir = SubItemsEnum.Current as IDirectory;
                        ExBackupRecursiveProc( AppendBS(backupItemPath)+subDir.Name, subDir , mode ,AppendBS(rootPath) + subDir.Name ,AppendBS(SubPath) + subDir.Name ) ;
					}
				}

			}
			catch( Exception e )
			{
				BackuperItemFailedEventArgs ex =  new BackuperItemFailedEventArgs( rootPath , e );
				OnItemFailed( ex );
			}

		}

		/// <summary>
		/// Handlers for event implementation.
		/// </summary>
		/// <param name="e"></param>
		protected void OnItemFailed( BackuperItemFailedEventArgs e )
		{
			if ( null != BackupItemFailed )
			{
				BackupItemFailed( this , e ) ;
			}
		}

		/// <summary>
		/// Forwards item failures reported by a backuper.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void backuper_BackupItemFailed( object sender, BackuperItemFailedEventArgs e )
		{
			OnItemFailed( e ) ;
		}

		/// <summary>
		/// Obtain the backuper for backup item based on its metadata
		/// </summary>
		/// <param name="metadata">the metadata of the backup item</param>
		/// <returns>IBackuper</returns>
		private static IBackuper GetBackuper( Metadata metadata )
		{
			// Content types not listed here give null, and the following Backup call then throws,
			// which is caught and reported by the caller.
			IBackuper backuper = null;

			switch( metadata.ContentType )
			{
				case "PublicFolder":
					backuper = new PublicFolderBackuper() ;
					break ;
				case "MailBox":
					backuper = new MailBoxBackuper() ;
					break ;
				case "MailBoxFolder":
					backuper = new MailBoxFolderBackuper() ;
					break ;
				case "AddressList":
					backuper = new AddressListBackuper() ;
					break ;
			}
			return backuper ;
		}

		/// <summary>
		/// Backup an item
		/// </summary>
		/// <param name="item">The item to backup</param>
		/// <param name="contentClass">The content class to use</param>
		/// <param name="mapiClass">The mapi class to use</param>
		/// <param name="itemFields">The fields to use</param>
		/// <param name="destination">Destination to place the backup item</param>
		/// <param name="session">The session supplying the credentials</param>
		public static void BackupItem( CDO.IItem item , string contentClass , string mapiClass , ADODB.Fields itemFields , System.IO.Stream destination , Session session) 
		{
			
			if ( item == null )
				throw new ArgumentNullException( "item" );

			if ( item.IsCollection )
				throw new ArgumentException( "Cannot be a collection" , "item" );

			if ( destination== null )
				throw new ArgumentNullException( "destination" );

			string sourceURL = item.DataSource.SourceURL ;
			string entryName = item.DisplayName ;
			
			// SharpZipLib encodes entry names with this process-wide code page, so this setting
			// also affects every other zip written in the process after this call.
			ICSharpCode.SharpZipLib.Zip.ZipConstants.DefaultCodePage = 866;

			try
			{
				Metadata metadata = new Metadata();
				ArrayList properties = new ArrayList();
				DateTime now = DateTime.Now;

				// set aside certain properties
				metadata.ContentClass = contentClass;
				metadata.MapiClass = mapiClass;
				if (itemFields!=null)
				{
					int FieldCount = 0;
					foreach (Field prop in itemFields)
					{
						// The first two fields of itemFields are skipped; if only those two exist,
						// FieldCount ends at 2 and the properties are re-read from item.Fields
						// below.
						if (FieldCount++ < 2) //results from itemFields contain references of the first two properties
						{
							continue;

						}
						if (prop.Value != System.DBNull.Value)
							properties.Add(new MetadataProperty(prop.Name, prop.Value)) ;
					}
					// FieldCount equals 2 only when itemFields held nothing beyond the two skipped
					// entries, so the item's own fields are used instead, minus the message class
					// and content class.
					if (FieldCount==2)
					{
						//re-collect properties for the mapi-class
						foreach (Field prop in item.Fields)
						{
							if (prop.Name!="http://schemas.microsoft.com/exchange/outlookmessageclass" && prop.Name!="DAV:contentclass" )
							{
								properties.Add(new MetadataProperty(prop.Name, prop.Value)) ;
							}
						}
					}
				}
				else
				{
					// make sure to add mapi specific properties to item
					ICollection tempColl = GetItemFields(item,contentClass);
					properties.AddRange(tempColl);
				}

				if(contentClass == @"urn:content-classes:group") //add dlmembers as a property for contact groups
                {
					WebDavProp wp = new WebDavProp("",new NetworkCredential(session.User,session.Password,session.Domain));
					string res = wp.GetResponseXml(item.DisplayName,item.ParentURL,"dlmembers");
					properties.Add(new MetadataProperty("http://schemas.microsoft.com/mapi/dlmembers", res));
				}

				// generate metadata for item
				metadata.Properties = (MetadataProperty[]) properties.ToArray(typeof(MetadataProperty));
				MemoryStream metadataContents = new MemoryStream() ;
				Metadata.MetadataSerializer.Serialize( metadataContents, metadata );
				// Capacity is trimmed to Length so that GetBuffer below returns exactly the
				// serialized bytes with no trailing unused space.
				metadataContents.Capacity = Convert.ToInt32(metadataContents.Length);
				
				
				// Zip to destination
				ZipOutputStream zip = new ZipOutputStream( destination );
				
				zip.SetLevel(6);

				ADODB.Stream adodbStream = item.GetStream();
				// The whole item stream is read into memory at once; a very large item needs a
				// buffer of its full size.
				byte[] itemBuffer = (byte[])(adodbStream.Read(adodbStream.Size));

				Crc32 crc32 = new Crc32();
				// Size and Crc are set before PutNextEntry so the entry header carries them; the
				// item entry is named by its display name, so two items with the same name in one
				// destination produce duplicate entry names.
				ZipEntry entry = new ZipEntry(entryName);
				entry.DateTime=now;
				entry.Size = itemBuffer.Length;

				crc32.Reset();
				crc32.Update(itemBuffer);
				entry.Crc = crc32.Value;

				zip.PutNextEntry(entry);
				zip.Write( itemBuffer , 0 , itemBuffer.Length );

				// Every item archive holds exactly two entries: the raw item first, then its
				// serialized metadata under the configured metadata file name.
				entry = new ZipEntry(Configuration.MetaDataFileName);
				itemBuffer = metadataContents.GetBuffer();
				entry.DateTime=System.DateTime.Now;
				entry.Size = itemBuffer.Length;
				
				crc32.Reset();
				crc32.Update(itemBuffer);
				entry.Crc = crc32.Value;

				zip.PutNextEntry(entry);
				zip.Write( itemBuffer , 0 , itemBuffer.Length );

				// Closing the zip stream also closes the destination stream passed in by the
				// caller.
				zip.Finish();
                zip.Close();
			}
			catch( Exception e )
			{
				 // Any failure is rethrown with the item's source URL so the caller can report
				 // which item failed.
				 throw new BackupOperationException( "Failed to backup item:" + e.Message , sourceURL , e ) ;
			}
		}


		/// <summary>
		/// Initiate the connection to the session database.
		/// </summary>
		/// <returns>returns True if the the database was opened otherwise returns false</returns>
		public static bool initiateDBConn()
		{
			try{
				string ConnectString="Provider=Microsoft.Jet.OLEDB.4.0;"+"Data Source=" + ClientDB;

				aConnection.Open(ConnectString,"","",0);
				return true;
			}catch(Exception ex)
			{
				return false;
			}
		}
		/// <summary>
		/// Close the connection to the session database.
		/// </summary>
		/// <returns>returns true if the database was closed</returns>
		public static bool closeDBConn()
		{
			try{
				if (aConnection.State != 0) 
								{
									aConnection.Close();
								}
				return true;
			}catch(Exception ex)
			{
				return false;
			}

		}
		/// <summary>
		/// remove backslash from the end of the string
		/// </summary>
		/// <param name="strName">input string</param>
		/// <returns>return formatted input</returns>
		public static string unAppendBS(string strName)
		{
			if (strName.EndsWith(@"\"))
				return strName.Substring(0,strName.Length - 1);
			else
				return strName;
		}
		/// <summary>
		/// append backslash to the end of the string.
		/// </summary>
		/// <param name="strName">input string</param>
		/// <returns>return formatted input</returns>
		public static string AppendBS(string strName)
		{
			if (strName.LastIndexOf(@"\") == strName.Length - 1)
				return strName;
			else
				return strName + @"\";
		}
		/// <summary>
		/// custom function to read values from exchange incremental ini files
		/// </summary>
		/// <param name="section">section in the inifile</param>
		/// <param name="entry">value entry in section</param>
		/// <param name="strFilename">filename to read from specific section value</param>
		/// <returns>value if found else returns null</returns>
		public static String GetValueFromIni(String section, String entry, String strFilename)
		{
			int sizeBuf =250;
			for(;;)
			{
				StringBuilder result = new StringBuilder(sizeBuf);
				// A null default makes the API return 0 characters when the key is missing, which
				// is mapped to null below.
				int numBytesReturned = GetPrivateProfileString(section,entry, null, result,sizeBuf,strFilename);

				// The API returns size-1 when the value was truncated, so the buffer is doubled
				// and the read retried: 250, then 500, then 1000 and so on.
				if (numBytesReturned < sizeBuf - 1)
				{
					if (numBytesReturned == 0)
						return null;
					else
						return result.ToString();
				}
				else
				{
					sizeBuf = sizeBuf * 2;
				}
			}

		}
		/// <summary>
		/// compares an item name to the storage rbexag database. It is an attempt to identify new emails
		/// for incremental backup support.
		/// </summary>
		/// <param name="itemName">the email object name to confirm</param>
		/// <returns>returns the last backup date for the email if record was found otherwise it returns empty string (not found)</returns>
		public static string verifyItem(string itemName)
		{
			string retVal=null;
			string marker ="";
			int record=0;
			int watchLimit=0;
			string _srcPath="";
			string strCompareFile="";
			string strSQLQry="";
			watchLimit = IncrementScanLimit;
			//replace temp path with source path in selection string; '/' is taken as '\', since a
			//DirectoryInfo under Mono gives its FullName with '/'
			_srcPath=unAppendBS(itemName.Replace('/','\\').Replace(_TempPath.Replace('/','\\'),""));
			strCompareFile = PrepareCompareString(_srcPath);
			marker = "Search for previous records: " + strCompareFile;
			// With ForceFull set no lookup is done and null is returned, which callers treat as a
			// full backup.
			if (!bForceFull) //backuptype was declare incremental
			{
			if (isExch2007)
			{
				try
				{
					// The ini file is expected in the same folder as Backup.mdb, with the database
					// file name removed from ClientDB.
					string iniPath = ClientDB.Replace("Backup.mdb","");
					string strINIFile = Path.Combine(iniPath,"ExchIncremental.ini");
					retVal = GetValueFromIni(strCompareFile,@"Date",strINIFile);
				}
				catch(Exception exFound)
				{
					retVal = null;
				}

			}
			else
			{
				try
				{
					initiateDBConn();
				}
				catch(Exception ex)
				{
				}
			

				try
				{
					ADODB.Recordset aRecordset = new ADODB.Recordset();
					// Embedded double quotes are doubled for Jet; only successful transfers
					// (TrfResult=0) of this set, newest first, are considered, and single EML item
					// files are excluded.
					strSQLQry="select * from [Catalog] where File=\"" + strCompareFile.Replace("\"", "\"\"") + "\" AND SetNameID=" + _SetID + " AND TrfResult=0 AND Filename NOT LIKE '%.EML.item.rbexag' ORDER BY DateStamp DESC";
					aRecordset.Open(strSQLQry, aConnection,ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockUnspecified,0);
					while  (!aRecordset.EOF) 
					{
						record++;
						// IncrementScanLimit caps how many catalog rows are checked; a limit of 0
						// scans all rows.
						if (watchLimit > 0 && record > watchLimit) break;
							// read records until the EOF marker instead of FindFirst
						string tempString = GetDateFromFile(aRecordset.Fields[8].Value.ToString());
						if (tempString !=null)
						{
							// the 9th field of the catalog is the folder/file name containing the timestamp we need
							retVal = tempString;
							break;
						}
						aRecordset.MoveNext();
					}      
					aRecordset.Close();
					aConnection.Close();
				}
				catch(Exception exFound)
				{
					retVal = null;
					closeDBConn();
					upSess.backupErrorNotify(strCompareFile,"Failed to read last successful backup datetime stamp, " + exFound.Message);
				}
			}
			}
			// The result type is recorded in BackupInfo: null means full, otherwise incremental
			// from the returned date.
			if (retVal == null) marker = marker + " BType: Full" ;
			else marker = marker + " BType: Incremental(email/items after " + retVal + ")";
			_bInformation = marker;
			return retVal;

		}
		/// <summary>
		/// formats entries to a format for a SQL-Check
		/// </summary>
		/// <param name="strInput">inputstring to convert</param>
		/// <returns>returns formatted string</returns>
		private static string PrepareCompareString(string strInput)
		{
			string [] strSplit;
			string strTemp = null;
			string strOriginal = strInput;
			string tempEnd = null;
			char quoted = '\'';
			try
			{
				strSplit = strInput.Split(@"\".ToCharArray());
				for (int i=0;i < strSplit.Length;i++)
				{
					strTemp = strSplit[i];
					// One trailing space, then one trailing dot, then one more trailing space are
					// trimmed from each path segment; for example "Inbox. " becomes "Inbox".
					if (strTemp.EndsWith(" ")) strTemp = strTemp.Substring(0,strTemp.Length-1);
					if (strTemp.EndsWith(".")) strTemp = strTemp.Substring(0,strTemp.Length-1);
					if (strTemp.EndsWith(" ")) strTemp = strTemp.Substring(0,strTemp.Length-1);

					//construct sql compare string
					if (i == strSplit.Length - 1) //last chunk; don't a backslash at the end.
						tempEnd = tempEnd + strTemp;
					else
						tempEnd = tempEnd + strTemp + @"\";

				}
				// If any step throws, the input is returned unchanged.
				strOriginal = tempEnd;
			}
			catch(Exception expCleanup)
			{
			}
			return strOriginal;
		}
		/// <summary>
		/// sorts metada (mapi) properties from active backup item
		/// </summary>
		/// <param name="item">The source item</param>
		/// <param name="contentClass">the default content class of item</param>
		/// <returns>an ArrayList of of mapi properties</returns>
		private static ArrayList GetItemFields(CDO.IItem item , string contentClass)
		{
			string [] itemPropList = null;
			ArrayList propCollection = new ArrayList();
			switch(contentClass)
			{
				case "urn:content-classes:activity":
					itemPropList = MAPIProperties.Journal.Properties;
					break;
				case "urn:content-classes:task":
					itemPropList = MAPIProperties.Task.Properties;
					break;
				case "urn:content-classes:note":
					itemPropList = MAPIProperties.Note.Properties;
					break;
			}

			if (itemPropList == null)
			{
				ArrayList props = new ArrayList();
				foreach( Field field in item.Fields )
				{
					props.Add( new MetadataProperty( field.Name , field.Value ) ) ;
				}
				return props;
			}
			else
				return GetMapiItemProperties(item,itemPropList);
		}

		/// <summary>
		/// read mapi properties from previously constructed property list.
		/// </summary>
		/// <param name="item">the source item (editor)</param>
		/// <param name="MapiProps">the defined property list</param>
		/// <returns>an ArrayList of read properties</returns>
		private static ArrayList GetMapiItemProperties(CDO.IItem item , string[] MapiProps)
		{
			ADODB.Recordset rdSource = new RecordsetClass();
			string strSQL="";
			ArrayList props = new ArrayList();

			strSQL += "SELECT ";
			strSQL += "\"" + String. Join("\", \"", MapiProps) + "\"";
			strSQL += " FROM \"" + item.ParentURL + "\"";
			// Single quotes in the display name are doubled for the query; if several items share
			// a display name, only the first returned row is used.
			strSQL += " WHERE \"DAV:displayname\"='" + item.DisplayName.Replace("'", "''") + "'";
			   
			try
			{
				rdSource.Open(strSQL,item.DataSource.ActiveConnection,ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
				if (!rdSource.EOF) 
				{
					rdSource.MoveFirst();
					foreach (Field prop in rdSource.Fields)
					{
						if (prop.Value != System.DBNull.Value)
							props.Add(new MetadataProperty(prop.Name, prop.Value)) ;
					}
				}
			}
			finally
			{
				if (Convert.ToInt32(ObjectStateEnum.adStateOpen) == rdSource.State)
					rdSource.Close();
				// The recordset is released explicitly so the COM connection is not held until
				// finalization.
				if (Marshal.IsComObject(rdSource)) Marshal.ReleaseComObject(rdSource);
			}
			return props;
		}

		/// <summary>
		/// Create webDAV query
		/// </summary>
		/// <param name="folderPath">folder from which items are to be read</param>
		/// <param name="contentClass">contentclass filter for itemlist</param>
		/// <param name="minMessage">defines wether a minimal list should be created to identify frameworks</param>
		/// <param name="strQryTime">time marker for incremental filters</param>
		/// <returns>an selection list for a webdav recordset</returns>
		public static string GetFolderQuery(string folderPath ,string contentClass,bool minMessage,string strQryTime)
		{
			
			string [] itemPropList = MAPIProperties.GetPropertiesByContentClass(contentClass,minMessage);
			string strQry="";

			strQry += " SELECT \"DAV:href\", \"http://schemas.microsoft.com/exchange/outlookmessageclass\"";
			if(itemPropList != null)
					strQry += ", \"" + String. Join("\", \"", itemPropList) + "\"";
			strQry += " FROM \"" + folderPath + "\"";
			strQry += " WHERE \"DAV:isfolder\" = False AND \"DAV:ishidden\" = False";
			// For incremental runs only mail received on or after the given time is selected; a
			// null time selects everything.
			if (strQryTime!=null)
				strQry += " AND \"urn:schemas:httpmail:datereceived\" >= CAST(\"" + strQryTime + "\" as 'dateTime')";
			
			// A null content class yields an empty string literal, which matches no items.
			strQry += " AND \"DAV:contentclass\" = '" + (contentClass == null ? null : contentClass.Replace("'", "''")) + "'";
			if (contentClass == "urn:content-classes:appointment")
			{
				//use this to filter opening single items that occur multiple times (recurring items)
				strQry+=" AND \"urn:schemas:calendar:instancetype\" < 2";
			}
			
			return strQry;
		}

		/// <summary>
		/// make an ISO date string
		/// </summary>
		/// <param name="dt">a date time string</param>
		/// <returns>formatted string</returns>
		private static string MakeISODate(DateTime dt)
		{
			// "s" = ISO date format
			string strDate = dt.ToString("s");

			// dt is already UTC; the Z marks it so
			strDate += "Z";

			return strDate;
		}

		private static string MakeISODate(string dt)
		{
			string strDate = dt;

			// Convert to UTC
			strDate += "Z";

			return strDate;
		}
		
		/// <summary>
		/// sorts out specifically unused folders like:
		/// (all users with zero mails), root and system folders.
		/// </summary>
		/// <param name="backupItem">The active folder to process</param>
		/// <returns>true (exclude) or false (not exculde)</returns>
		private bool isExcluded(IDirectory backupItem)
		{
			//remove unwanted folders in mbx root and backups all existing mailbox folders from the root.
			bool blExcluded = false;
			int i;
			string [] excludes;
			// Type names are compared as strings, so renaming these classes silently disables
			// exclusion.
			if (backupItem.ToString() == "ExchangeBackup.MailBoxFolder")
			{
				if (backupItem.Parent.ToString() == "ExchangeBackup.MailBox")
				{
					// The exclude list is colon separated; first names are compared case
					// sensitively for mailboxes, public folders and top-level mailbox folders.
					excludes = _excludeList.Split(":".ToCharArray());
					for (i=0;i<excludes.Length;i++)
					{
						if (excludes[i] == backupItem.Name)
						{
							blExcluded = true;
							break;
						}
					}
				}
			}
			else  
			{
				if ((backupItem.ToString() == "ExchangeBackup.MailBox") 
					|| (backupItem.ToString() == "ExchangeBackup.PublicFolder"))
				{
					excludes = _excludeList.Split(":".ToCharArray());
					for (i=0;i<excludes.Length;i++)
					{
						if (excludes[i] == backupItem.Name)
						{
							blExcluded = true;
							break;
						}
					}
				}
			}
			
			if (!blExcluded)  //last comparison ignoring case sensitivity
			{
				string strRequest = null;
				try{
					if (backupItem.Path != null)
					{
						// As a last check, the path from "MBX" or "public folders" onward, minus
						// its last character, is compared without regard to case; a match at index
						// 0 is ignored because of the > 0 test.
						if (backupItem.Path.IndexOf("MBX") > 0)
							strRequest= backupItem.Path.Substring(backupItem.Path.IndexOf("MBX"),backupItem.Path.Length - backupItem.Path.IndexOf("MBX")-1); 
						else if (backupItem.Path.IndexOf("public folders") > 0)
							strRequest= backupItem.Path.Substring(backupItem.Path.IndexOf("public folders"),backupItem.Path.Length - backupItem.Path.IndexOf("public folders")-1); 
						if (strRequest != null)
						{
						excludes = _excludeList.Split(":".ToCharArray());
						for (i=0;i<excludes.Length;i++)
						{
							if (excludes[i].ToLower() == strRequest.ToLower())
							{
								blExcluded = true;
								break;
							}
						}
						}
					}
				}catch(Exception exp)
				{
				}

			}


			return blExcluded;
		}

		/// <summary>
		/// Produces a zip file based file set.
		/// </summary>
		/// <param name="strPath">extract file name path</param>
		/// <param name="strItem">item name</param>
		/// <param name="addDate">whether the backup date is added to the file name</param>
		/// <param name="Count">iteration counter (repeated calls)</param>
		private static void CommitZipFile(string strPath, string strItem, bool addDate, int Count)
		{
			string strFile = "";
			long countFile=0;
			bool reRun = false;
			DiskFile aDiskFile;
			string aFile = null;
			DiskFile destinationFile = null;
			ZipArchive destinationArchive=null;
			DateTime dtExtract;
			ArrayList copiedFiles = new ArrayList();
			try
			{
				if (addDate)
				{
					// The backupers set the time in UTC, and MakeISODate marks it as such.
					if (_bkTime == null) _bkTime = DateTime.UtcNow.ToString();
					// Dashes and colons are replaced with &#45 and &#58 so the timestamp is legal
					// in a file name; GetDateFromFile reverses this.
					strFile = strFile + "@" + MakeISODate(Convert.ToDateTime(_bkTime)).Replace("-","&#45");
					dtExtract = Convert.ToDateTime (MakeISODate(Convert.ToDateTime(_bkTime)));
					strFile = strFile.Replace(":","&#58");
				}
				// The name is path + item + counter + @timestamp, for example
				// Inbox1@2004&#4501&#4502T10&#5800&#5800Z.rbexag, and the counter grows when one
				// archive fills.
				aFile = strPath + strItem + Count + strFile + ".rbexag"; 
				destinationFile = new DiskFile(aFile);
				destinationArchive = new ZipArchive(destinationFile);
			}catch(Exception expBasic)
			{
				// Without an archive nothing is updated; the source files stay for the next run.
				upSess.backupErrorNotify(strPath + strItem,"Error in creating ZipFile: " + expBasic.Message);
				_bkTime=null;
				return;
			}
			
			
			try
			{
				destinationArchive.BeginUpdate(ze, null);
				string[] fileListing = Directory.GetFiles(strPath,"*.rbexag");
				foreach (string strTemp in fileListing)
				{
					try
					{
					// Only .EML.item and .metadata files are moved in; archives built earlier are
					// left out because of their other suffixes.
					if (!((strTemp.IndexOf(".EML.item.rbexag") < 0) && (strTemp.IndexOf(".metadata.rbexag") < 0 ))) // only eml item and metadata files
					{
						// At most ZipLimit files go into one archive; the rest go into a new
						// archive with Count+1 through the recursive call.
						if (countFile < ZipLimit)
						{
							// Files already carrying this run's timestamp are skipped so an
							// archive is never added into itself.
							if (strTemp.IndexOf(strFile) < 0) 
							{
								aDiskFile = new DiskFile(strTemp);
								aDiskFile.CopyTo(ze,null,destinationArchive,true);
								countFile++;
								copiedFiles.Add(aDiskFile);
							}
						}
						else
						{
							reRun = true;
							break;
						}
					}
					}catch(Exception expCountLoop)
					{
						upSess.backupErrorNotify(strTemp,"Failed to Update item to the backuplist :" + expCountLoop.Message);
					}
				}
				destinationArchive.EndUpdate(ze,null);
				// Source files are deleted once the archive holds them, which lets the rerun pick
				// up only the remaining ones.
				foreach (DiskFile copied in copiedFiles)
					copied.Delete(); // micro_clean delete files within the recordset
				if (reRun)
				{					
					CommitZipFile(strPath, strItem,addDate, Count+1);
				}

			}catch(Exception expUpdate)
			{
				upSess.backupErrorNotify(destinationArchive.Name,"Error in updating ZipFile: " + expUpdate.Message);
				// If the archive update fails, the partly written archive is deleted; the source
				// files are kept until an archive holds them.
				File.Delete(aFile);
			}
			// _bkTime is cleared after each commit, so the next call stamps the archive with the
			// current time unless a time is set again.
			_bkTime=null;
		}

		/// <summary>
		/// converts a date string to a date format for storage to session database
		/// </summary>
		/// <param name="strFile">file path</param>
		/// <returns>returns a date time string</returns>
		public static string GetDateFromFile(string strFile)
		{
			string result = null;
			string strLastDelimiter = strFile.Substring(strFile.LastIndexOf(@"\")+1);
			// The date is the text after the last '@' in the file name; names lacking both encoded
			// markers give null.
			string strSplit = strLastDelimiter.Substring(strLastDelimiter.LastIndexOf("@") + 1);
			string tempResult = strSplit.Replace(".rbexag","");
			if (tempResult.IndexOf("&#45") >= 0 & tempResult.IndexOf("&#58") >= 0)
			{
				string strDate = tempResult.Replace("&#45","-");
				result = strDate.Replace("&#58",":");
				try{
					// The decoded string is parsed only to validate it, and any parse failure
					// gives null.
					Convert.ToDateTime(result);  //check errors here if data not well formatted
				}
				catch(Exception expDT){result=null;}
			}
			else result = null;
			return result;
	}

		/// <summary>
		/// Logs errors to the session database
		/// </summary>
		/// <param name="sender">source triggering event</param>
		/// <param name="e">event data</param>
		private static void ze_ItemException(object sender, Xceed.FileSystem.ItemExceptionEventArgs e)
		{
			// Zip errors are logged per file through the session, and the update carries on.
			upSess.backupErrorNotify(e.CurrentItem.Name.ToString(), e.Exception.Message);

		}
		
		/// <summary>
		/// Event function for zip byte progression.
		/// </summary>
		/// <param name="sender">source causing event</param>
		/// <param name="e">event handler</param>
		private static void ze_ByteProgression(object sender, Xceed.FileSystem.ByteProgressionEventArgs e)
		{
		}

		#endregion

		//declare private collection
		static private Session upSess = new Session();
		static ADODB.Connection aConnection = new ConnectionClass();


		private bool userCancel ;
		private DateTime queryDtTime;
		private static long _SetID;
		private static string _bkTime;
	}
}
