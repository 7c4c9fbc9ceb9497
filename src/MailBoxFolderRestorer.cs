/*
 * Restores one backed-up mailbox folder into the Exchange store through ADO and CDO. Init turns
 * the metadata Href back into a store URL, which DirectoryExist, CreateDirectory and Restore all
 * use, so Init must run first. CreateDirectory makes the folder and copies selected folder
 * properties. Restore can first empty the folder and then saves each backed-up item file into it.
 * Restore reports its failures through RestoreItemFailed instead of throwing, while DirectoryExist
 * and CreateDirectory throw theirs.
 */
using System;
using ADODB;
using CDO;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;

namespace ExchangeBackup
{
	/// <summary>
	/// Class to store Exchange MailBoxFolder items
	/// </summary>
	public class MailBoxFolderRestorer : IRestorer
	{
		Session _session;
		Metadata _metadata;
		string _backupPath;
		string _folderPath;
		
		public MailBoxFolderRestorer()
		{
		}
		
		public event RestorerItemFailedEventHandler RestoreItemFailed;

		/// <summary>
		/// Raises RestoreItemFailed only when a handler is attached, so a failure with no listener
		/// goes unreported.
		/// </summary>
		protected void OnItemFailed(RestorerItemFailedEventArgs e)
		{
			if (RestoreItemFailed != null)
			{
				RestoreItemFailed(this, e);
			}
		}

		#region IRestorer Members

		public void Init(string backupPath, Metadata metadata, Session session)
		{
			_backupPath = backupPath;
			_metadata = metadata;
			_session = session;
			
			_folderPath = "";
			string[] _PathParts = _metadata.Href.Split('/');

			if (_PathParts[1].IndexOf("@") > 0)
			{
				string _UserDomain = _PathParts[1].Substring(_PathParts[1].IndexOf("@") + 1);
				_PathParts[1] = _PathParts[1].Substring(0, _PathParts[1].IndexOf("@"));
				_folderPath = string.Format( "file://./backofficestorage/{0}/MBX/{1}", _UserDomain, string.Join("/", _PathParts, 1, _PathParts.Length - 1));
			}
			else
				_folderPath = _session.MailBoxStorePath + _metadata.Href;
		}

		public void Restore(RestoreMode mode)
		{
			ADODB.Connection _connection = new ADODB.Connection();

			try
			{
				// The Exchange OLE DB provider lets the connection, the query and the records
				// address store URLs directly.
				_connection.Provider = "ExoleDb.DataSource";
				_connection.Open(this._folderPath, _session.User, _session.Password, 0);

				if (RestoreMode.Overwrite == mode)
				{
					// Delete all non-hidden items in the folder
					ADODB.Recordset _recordSet = new Recordset();
					try
					{
						string _sql = "";
						// Selects only the URLs of non-hidden items, so hidden items survive an
						// Overwrite restore.
						_sql += " SELECT \"DAV:href\"";
						_sql += " FROM \"" + this._folderPath + "\"";
						_sql += " WHERE \"DAV:ishidden\" = False";

						_recordSet.Open(_sql, _connection, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockUnspecified, 0);

						ADODB.Record _record = new ADODB.Record();
						_record.Open(this._folderPath, _connection, 
							ADODB.ConnectModeEnum.adModeReadWrite	// The connection mode for the Record, in this case read-write.
							, ADODB.RecordCreateOptionsEnum.adFailIfNotExists			// Creation options, in this case the folder must already exist.
							, ADODB.RecordOpenOptionsEnum.adOpenSource					// You simply must specify this option for folders.
							, null,null);												// Standard ADO.Open command parameters.

						// Each row is deleted in place and the forward-only cursor advanced until
						// EOF.
						if (!_recordSet.EOF)
						{
							_recordSet.MoveFirst();
							while (!_recordSet.EOF)
							{
								_recordSet.Delete(ADODB.AffectEnum.adAffectCurrent);
								_recordSet.MoveNext();
							}
						}
						_record.Close();
						if (System.Runtime.InteropServices.Marshal.IsComObject(_record)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_record);
					}
					catch (Exception ex)
					{
						// A failed delete is traced and reported, and the restore goes on with
						// whatever items are left.
						System.Diagnostics.Debug.WriteLine(ex.Message);
						// Reporting the delete failure with the folder path keeps it apart from
						// per-item restore failures, which carry the item name.
						OnItemFailed(new RestorerItemFailedEventArgs(_folderPath, ex));
					}
					finally
					{
						if (System.Runtime.InteropServices.Marshal.IsComObject(_recordSet)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_recordSet);
					}
				}

				CDO.IFolder _folder = new CDO.Folder();
				
				// Item files are restored in sorted file-name order.
				string[] files = Directory.GetFiles(this._backupPath, "*.item.rbexag");
				Array.Sort(files);
				foreach (string file in files)
				{
					// Get the itemname from beginning of the filename
					string _ItemName = Path.GetFileName(file);
					// Strips the 12-character ".item.rbexag" suffix, so "abc.item.rbexag" gives
					// "abc".
					_ItemName = _ItemName.Substring(0, _ItemName.Length- 12);

					// A file whose stripped name matches the metadata file name, ignoring case,
					// holds folder metadata and is not restored as an item.
					if (String.Compare(Configuration.MetaDataFileName, _ItemName,true) != 0)
					{
						CDO.IDataSource _dataSource = null;
						string _dbObjectUrl = _folderPath + "/" + _ItemName;
						// In Append mode an item that already exists is skipped. A successful
						// read-only open reaches continue, and the finally still releases the
						// probe object. A failed open falls through to the restore.
						if (mode == RestoreMode.Append)
						{
							CDO.Item _itemDestination = null;
							try
							{
								_itemDestination = new CDO.Item();
								_itemDestination.DataSource.Open(_dbObjectUrl, _connection, ADODB.ConnectModeEnum.adModeRead, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource, null, null);
								continue;
							}
							catch
							{

							}
							finally
							{
								if (_itemDestination != null)
									if (System.Runtime.InteropServices.Marshal.IsComObject(_itemDestination)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_itemDestination);
							}
						}

						try
						{
							// RestoreManager rebuilds the item from the backup file, and SaveTo
							// writes it at the folder URL plus the item name, replacing any item
							// already there.
							_dataSource = RestoreManager.RestoreItem(File.OpenRead(file));
							_dataSource.SaveTo(_dbObjectUrl, _connection, ConnectModeEnum.adModeWrite, RecordCreateOptionsEnum.adCreateOverwrite, RecordOpenOptionsEnum.adOpenSource, null, null);

							// For a distribution list, the dlmembers value kept in the backup's
							// metadata is written again over WebDAV after the save.
							if (( (CDO.Item) _dataSource).ContentClass == "urn:content-classes:group")
							{
								// Fix problem with non-standard ldap entries
								WebDavProp _prop = new WebDavProp(_dbObjectUrl, new System.Net.NetworkCredential(_session.User, _session.Password,_session.Domain));
								Metadata itemMetadata = RestoreManager.GetMetadataFromZip(File.OpenRead(file));
								string lLdapMembers = itemMetadata.GetProperty("http://schemas.microsoft.com/mapi/dlmembers");
								_prop.SetResponseXml(_dbObjectUrl, "dlmembers", lLdapMembers);
							}
						}
						catch (Exception ex)
						{
							// A failed item is reported under its item name, and the loop goes on
							// with the next file.
							RestorerItemFailedEventArgs e = new RestorerItemFailedEventArgs(_ItemName, ex);
							OnItemFailed(e);
						}
						finally
						{
							if (_dataSource != null)
								if (System.Runtime.InteropServices.Marshal.IsComObject(_dataSource)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_dataSource);
						}
					}
				}
				if (System.Runtime.InteropServices.Marshal.IsComObject(_folder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_folder);
			}
			catch (Exception ex)
			{
				// A failure outside the per-item handling, such as a connection or file listing
				// error, ends the restore and is reported with the folder path instead of being
				// thrown.
				RestorerItemFailedEventArgs e = new RestorerItemFailedEventArgs(_folderPath, ex);
				OnItemFailed(e);
			}
			finally
			{
				// The connection is closed only if it reached the open state, and its COM
				// reference is released either way.
				if (System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == _connection.State)
					_connection.Close();
	
				if (System.Runtime.InteropServices.Marshal.IsComObject(_connection)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_connection);
			}
		}

		public Metadata Metadata
		{
			get
			{
				return _metadata;
			}
		}

		/// <summary>
		/// Opens the folder read-only to test for it. Access denial is rethrown as
		/// DirectoryOpenException, while any other COM failure, such as a missing folder, returns
		/// false.
		/// </summary>
		public bool DirectoryExist()
		{
			CDO.Folder _folder = new CDO.Folder();

			try
			{
				_folder.DataSource.Open(
					_folderPath,
					null,
					ADODB.ConnectModeEnum.adModeRead,
					ADODB.RecordCreateOptionsEnum.adFailIfNotExists,
					ADODB.RecordOpenOptionsEnum.adOpenSource,
					_session.User,
					_session.Password);
			}
			catch (System.UnauthorizedAccessException e)
			{
				throw new DirectoryOpenException("Failed to open directory: AccessDenied",_folderPath, e);
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				return false;
			}
			finally
			{
				if (System.Runtime.InteropServices.Marshal.IsComObject(_folder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_folder);
			}

			return true;
		}

		public void CreateDirectory()
		{
			ADODB.Connection _connection = new ADODB.Connection();
			ADODB.Record _record = new ADODB.Record();

			try
			{
				_connection.Provider = "ExoleDb.DataSource";
				_connection.Open(this._folderPath, _session.User, _session.Password,0);

				// adCreateCollection makes the record a new folder at the stored URL.
				_record.Open(_folderPath, _connection, 
					ADODB.ConnectModeEnum.adModeReadWrite,				// The connection mode for the Record, in this case read-write.
					ADODB.RecordCreateOptionsEnum.adCreateCollection,	// Creation options for creating new Record object, in this case we want to create collection record.		
					ADODB.RecordOpenOptionsEnum.adOpenSource,			// You simply must specify this option for folders.
					null,
					null
					);													// Standard ADO.Open command parameters.
				
				// Only the content class, comment, hidden flag and Outlook folder class are
				// copied. DAV:ishidden is set only when it parses as true, and a value
				// Convert.ToBoolean cannot parse throws and is rethrown as
				// RestorerCreateDirectoryException.
				foreach(MetadataProperty _MetaDataProperty in _metadata.Properties)
				{
					switch(_MetaDataProperty.Name)
					{
						case "DAV:contentclass":
							_record.Fields[_MetaDataProperty.Name].Value = _MetaDataProperty.Value;
							break;
						case "DAV:comment":
							_record.Fields[_MetaDataProperty.Name].Value = _MetaDataProperty.Value;
							break;
						case "DAV:ishidden":
							if (Convert.ToBoolean (_MetaDataProperty.Value) == true)
								_record.Fields[_MetaDataProperty.Name].Value = true;
							break;
						case "http://schemas.microsoft.com/exchange/outlookfolderclass":
							_record.Fields[_MetaDataProperty.Name].Value = _MetaDataProperty.Value;
							break;
					}
	
				}
				// Fields.Update writes all the copied properties to the new folder in one step.
				_record.Fields.Update();
			}
			catch (Exception ex)
			{
				throw new RestorerCreateDirectoryException("Failed to create MailBoxFolder", _folderPath, ex);
			}
			finally
			{
				// The connection and the record are each closed only when open, which also covers
				// a failure before either was opened.
				if (System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == _connection.State)
					_connection.Close();
				
				if (System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen) == System.Convert.ToInt32( _record.State))
					_record.Close();		
		
				if (System.Runtime.InteropServices.Marshal.IsComObject(_connection)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_connection);
				if (System.Runtime.InteropServices.Marshal.IsComObject(_record)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_record);
			}
		}

		#endregion
	}
}
