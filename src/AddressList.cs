/*
 * Wraps one address-list entry in the directory, reached through System.DirectoryServices with the
 * session's user and password. The constructor only derives the name from the path. Open binds to
 * the entry, builds a Metadata snapshot from it and closes the entry again, so later members work
 * from that snapshot and never touch the directory. GetDirectories needs a successful Open first
 * and hands the same path, session and this object to AddressLists.
 */
using System;
using System.DirectoryServices;

using ADODB;
using CDO;
using System.Collections;

namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for AddressList.
	/// </summary>
	public class AddressList:IDirectory
	{
        private string _path=null;
        private string _name=null;

        /// <summary>
        /// Set only after metadata has been filled; GetDirectories refuses to run while it is
        /// false.
        /// </summary>
        private bool _isOpened=false;        
        private Session _session=null;
        /// <summary>
        /// Non-null only during Open, so the finalizer normally finds nothing to close.
        /// </summary>
        private DirectoryEntry _addressList=null;
        private IDirectory _parent=null;
        private Metadata _metadata=null;

        public AddressList(string addrPath,Session session,IDirectory parent)
        {
            _path=addrPath;
            _session=session;
            _parent=parent;
            // The name is the text before the first comma with its first ten characters dropped. A
            // path without a comma makes IndexOf return -1 and Substring throw, and a prefix
            // shorter than ten characters also throws.
            _name=_path.Substring(0,_path.IndexOf(","));
            _name=_name.Substring(10);
        }

        ~AddressList()
        {
            if(null!=_addressList)            _addressList.Close();
        }

        #region IDirectory Members

        public void Open()
        {
            // Cleared first so an object whose reopen fails is no longer treated as opened.
            _isOpened=false;
            try
            {
                // The directory entry is held only while metadata is read and is closed right
                // after, or when that fails.
                _addressList=new DirectoryEntry(_path,_session.User,_session.Password,AuthenticationTypes.Secure);
                FillMetadata();

                _addressList.Close();
                _addressList=null;

                _isOpened=true;
            }
            catch(Exception e)
            {
                if(null!=_addressList) _addressList.Close();
                throw new DirectoryOpenException("Failed to open AddressList",_path,e);
            }
            
        }

        public IDirectories GetDirectories()
        {
            if(!_isOpened) 
                throw new DirectoryNotOpenException("AddressList directory is not opened",_path,null);
            // This object becomes the parent, so each child's metadata can link back to this
            // snapshot.
            return new AddressLists(_path,_session,this);
        }

        public IDirectory Parent
        {
            
            get{ return _parent; }
        }

        public string Path
        {
            get { return _path; }
        }

        public string Name
        {
            get { return _name; }
        }

        public Session Session
        {
            get { return _session; }
        }

        public Metadata Metadata
        {
            get{ return _metadata; }
        }
        #endregion

        private void FillMetadata()
        {
            //create the metadata object
            _metadata=new Metadata();

            // A parent's Metadata stays null until that parent has been opened, so opening parents
            // first keeps the chain linked.
            if(_parent!=null) //the parent is not the root folder
            {
                _metadata.Parent=_parent.Metadata;
            }

            _metadata.ContentType="AddressList";

            //get the href
            string href=_addressList.Path;
            // Skips the first seven characters and keeps Length minus the store path length minus
            // one characters: for a 60-character path and a 30-character store path it keeps 29
            // characters, from index 7 through 35.
            href=href.Substring(7,href.Length-_session.AdressListStorePath.Length-1);
            _metadata.Href=href;
            
            ArrayList properties=new ArrayList();
            // Only the five attributes listed below are kept; Value yields the single value, or an
            // array when the attribute holds several.
            foreach(string pName in _addressList.Properties.PropertyNames)
            {
                bool canWrite=false;
                switch(pName)
                {
                    case "displayName":
                    case "purportedSearch":
                    case "adminDescription":
                    case "systemFlags":
                    case "msExchPurportedSearchUI":
                        canWrite=true;
                        break;
                    default:
                        break;
                }
                if(canWrite)
                {
                    properties.Add(new MetadataProperty(pName,_addressList.Properties[pName].Value));
                }
            }

                   
            _metadata.Properties=(MetadataProperty[])properties.ToArray(typeof(MetadataProperty));
        }
	}
}
