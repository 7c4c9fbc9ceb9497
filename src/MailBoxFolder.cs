/*
 * Represents one Exchange mailbox folder opened through CDO and ADO with the session credentials,
 * and captures its properties as Metadata for backup. The constructor checks the path and session
 * and derives the folder name. Open must then succeed before GetDirectories will list child
 * folders, because the opened flag is set only after FillMetadata finishes. FillMetadata links
 * this folder's metadata to its parent's, computes a store-relative Href, and records each field
 * of the folder as a name/value property.
 */
using System;
using System.Collections;
using ADODB;
using CDO;

namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for MailboxFolder.
	/// </summary>
	public class MailBoxFolder: IDirectory
	{
		string		_path;
		string		_name;
		bool		_isOpened;
		Session		_session;
		CDO.IFolder	_folder;
		IDirectory	_parent;
		Metadata	_metadata;

		/// <summary>
		/// Initializes a new instance of the MailboxFolder class.
		/// </summary>
		public MailBoxFolder(string folderPath, Session session, IDirectory parent)
		{
			if (null == folderPath) throw new ArgumentNullException("folderPath");
			if (null == session) throw new ArgumentNullException("session");
			if (false == session.IsOpened) throw new ArgumentException("Session is not opened","session");
			if ("MailBoxFolder" != session.GetResourceTypeByPath(folderPath)) throw new ArgumentException(folderPath + " is not a MailBox Folder", "folderPath");

			_path = folderPath;
			string[] PathParts = _path.Split('/');
			// The name is the second-to-last slash segment, so the path is expected to end with a
			// slash: "a/b/Inbox/" gives "Inbox".
			this._name = PathParts[PathParts.Length-2];
			_session = session;
			_parent = parent;
		}

		public void Open() 
		{
			this._folder = new CDO.Folder();
			CDO.IDataSource _dataSource = this._folder;

			_isOpened = false;
			try
			{
				// The folder is opened read-only. Because of adFailIfNotExists, a missing folder
				// throws, and this is rethrown as DirectoryOpenException.
				_dataSource.Open(this._path,
					null,
					ADODB.ConnectModeEnum.adModeRead,
					ADODB.RecordCreateOptionsEnum.adFailIfNotExists,
					ADODB.RecordOpenOptionsEnum.adOpenSource,
					_session.User,
					_session.Password);

				FillMetadata();
				_isOpened = true;
			}
			catch (Exception e)
			{
				throw new DirectoryOpenException("Failed to open mailbox folder", _path, e);
			}
			finally
			{
				// Release COM Object memory
				if (System.Runtime.InteropServices.Marshal.IsComObject(_folder)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_folder);
				// Both references are released here whether or not the open succeeded. This is why
				// FillMetadata runs inside the try, while the folder is still live.
				if (System.Runtime.InteropServices.Marshal.IsComObject(_dataSource)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_dataSource);
			}
		}

		public IDirectories GetDirectories() 
		{
			if (false == this._isOpened) throw new DirectoryNotOpenException("Mailbox folder is not opened", this._path);
			
			return new MailBoxFolders(this._path, _session, this);
		}

		public string Path 
		{
			get{ return _path; }
		}

		public string Name
		{
			get { return _name; }
		}

		public IDirectory Parent
		{
			get { return _parent; }
		}

		public Session  Session
		{
			get {return _session; }
		}

		public Metadata Metadata
		{
			get {return _metadata; }
		}

		private void FillMetadata() 
		{
			_metadata = new Metadata();

			if (_parent != null)
			{
				_metadata.Parent = _parent.Metadata;
			}
			
			_metadata.ContentType = "MailBoxFolder";
			_metadata.DisplayName = this._folder.DisplayName;
			
			string[] PathParts = _path.Split('/');
			if (0 != String.Compare(PathParts[4], _session.Domain, true))
			{
				PathParts[6] += "@" + PathParts[4];
				_metadata.Href = "/" + string.Join("/",PathParts,6, PathParts.Length-6);
			}
			else
			{
				_metadata.Href = _path.Substring(_path.IndexOf("/MBX/") + 4);
			}


			ArrayList _MetaDataItemList = new ArrayList();

			// Each field is recorded as a property whatever the switch does. Only the Outlook
			// folder class and the content class are also copied onto dedicated Metadata members.
			foreach(ADODB.Field _field in _folder.Fields) 
			{
				switch (_field.Name)
					{
					case "http://schemas.microsoft.com/exchange/outlookfolderclass":
						_metadata.MapiClass = _field.Value.ToString();
						break;
					case "DAV:contentclass":
						_metadata.ContentClass = _field.Value.ToString();
						break;
					case "DAV:ishidden":
						break;
					case "DAV:comment":
						break;
					default:
						break;
				}
			
				_MetaDataItemList.Add(new MetadataProperty(_field.Name, _field.Value.ToString()));
			}

			this._metadata.Properties = (MetadataProperty[])_MetaDataItemList.ToArray(typeof(MetadataProperty));
		}
	}
}
