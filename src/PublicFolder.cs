/*
 * Represents one public folder in the store, identified by its URL. The constructor checks that
 * the session is open and classifies the path as a public folder. Open binds a CDO folder with the
 * session's credentials only long enough to copy all its fields into a Metadata snapshot.
 * GetDirectories needs a successful Open and returns the children as PublicFolders with this
 * object as their parent.
 */
namespace ExchangeBackup
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;

    using ADODB;
    using CDO;

	/// <summary>
	/// Summary description for PublicFolder.
	/// </summary>
	public class PublicFolder:IDirectory
	{
        private string _path;
        private string _name;
        private Session _session;  
        private IFolder _folder;
        private IDirectory _parent;
        private Metadata _metadata;
        private bool _isOpened=false;

        public PublicFolder(string folderPath,Session session,IDirectory parent)
        {
            if(null==folderPath) throw new ArgumentNullException("folderPath");
            if(null==session) throw new ArgumentNullException("session");
            if(!session.IsOpened) throw new ArgumentException("Session is not opened","session");
            // Written as a comparison on the literal so a null type from the session counts as a
            // mismatch instead of throwing.
            if(!"PublicFolder".Equals(session.GetResourceTypeByPath(folderPath)))
                throw new ArgumentException(folderPath+" is not a Public Folder","folderPath");

            _path=folderPath;
            string[] strs=_path.Split('/');
            // The path is expected to end in a slash, so the split ends with an empty element and
            // the folder name is the one before it: a path ending in Sales/ yields Sales.
            _name=strs[strs.Length-2];
            _session=session;
            _parent=parent;
        }

        #region IDirectory Members

        public void Open()
        {
            _folder=new CDO.FolderClass();
            IDataSource ds=(IDataSource)_folder;
            try
            {
                _isOpened=false;
                // adFailIfNotExists makes a missing folder fail, which surfaces as
                // DirectoryOpenException.
                ds.Open(_path,null,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource,_session.User,_session.Password);
                
                // Must run before the finally block releases the COM folder, because it reads the
                // folder's fields.
                FillMetadata();

                _isOpened=true;
            }
            catch(Exception exp)
            {
                throw new DirectoryOpenException("Failed to open public folder",_path,exp);
            }
            finally
            {
                if (Marshal.IsComObject(_folder)) Marshal.ReleaseComObject(_folder);
                if (Marshal.IsComObject(ds)) Marshal.ReleaseComObject(ds);
            }
        }

        public IDirectories GetDirectories()
        {
            if(!_isOpened) 
                throw new DirectoryNotOpenException("Public folder is not opened",_path);
            
            return new PublicFolders(_path,_session,this);
        }

        public string Path
        {
            get{ return _path; }
        }

        public string Name
        {
            get{ return _name; }
        }

        public IDirectory Parent
        {
            get{ return _parent; }
        }

        public Metadata Metadata
        {
            get { return _metadata; }
        }

        public Session Session
        {
            get { return _session; }
        }

        #endregion
        
        private void FillMetadata()
        {
            //create the metadata object
            _metadata=new Metadata();

            if(_parent!=null) //the parent is not the root folder
            {
                _metadata.Parent=_parent.Metadata;
            }

            _metadata.ContentType="PublicFolder";
            // The search ignores case, and adding 15 keeps the slash after the segment: a path
            // ending in /Public Folders/Sales/ gives /Sales/.
            _metadata.Href=_path.Substring(_path.ToLower().IndexOf("/public folders/")+15);

            ArrayList properties=new ArrayList();
            // Unlike AddressList, every field is copied, with no filter on which ones can be
            // written back.
            foreach(ADODB.Field field in _folder.Fields)
            {
                properties.Add(new MetadataProperty(field.Name,field.Value));
            }

            _metadata.Properties=(MetadataProperty[])properties.ToArray(typeof(MetadataProperty));
        }
    }
}
