/*
 * Represents one mailbox located by its email address, and requires an opened Session. Open asks
 * CDO for the mailbox's folder URL and reads the owner's directory attributes into Metadata. Only
 * after that does GetDirectories hand out the mailbox's folders.
 */
using System;
using System.IO;
using System.DirectoryServices;
using System.Collections;
using ADODB;

namespace ExchangeBackup
{
    public class MailBox:IDirectory
    {
        string _path;
        string _name;
        string _email;

        bool _isOpened;
        Session _session;

        /// <summary>
        /// Used only inside Open, and released before Open returns.
        /// </summary>
        CDO.PersonClass _person;

        IDirectory _parent;

        Metadata _metadata;

        // constructors
        public MailBox(string email, Session session, IDirectory parent)
        {
            if (email == null)
                throw new ArgumentNullException("email");
            if (session == null)
                throw new ArgumentNullException("session");
            if (!session.IsOpened)
                throw new ArgumentException("Session is not opened", "session");

            if (email.IndexOf("@") > 0)
            {
                _path = null;
                _email = email;
                _name = email.Substring(0, email.IndexOf("@"));

                _session = session;
                _parent = parent;
            }
            else
            {
                _name = null;
                _email = null;
            
            }
        }
        // methods
        public void Open()
        {

            _person = new CDO.PersonClass();
            CDO.IDataSource ads = (CDO.IDataSource)_person;
            try
            {
                // Binds the CDO person read-only through its MAILTO URL; adFailIfNotExists makes
                // an unknown address throw instead of creating anything.
                ads.Open("MAILTO:" + _email, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenSource, "", "");
                _path = (string)_person.BaseFolder;
                // When BaseFolder is empty, the path is RootFolder minus its last segment, e.g.
                // "x/y/z" becomes "x/y". A RootFolder without "/" leaves the path empty.
                if (_path == "")
                {
                    string rootFolder = (string)_person.RootFolder;
                    int lastSlash = rootFolder.LastIndexOf("/");
                    if (lastSlash >= 0)
                    {
                        _path = rootFolder.Substring(0, lastSlash);
                    } 
                }          
                FillMetadata();

                // Set only after the metadata has been filled, so a failed directory lookup also
                // leaves the mailbox not opened.
                _isOpened = true;
            }
            catch(Exception e)
            {
                // Every failure, including a user missing from the directory, surfaces as
                // DirectoryOpenException carrying the email.
                throw new DirectoryOpenException("Failed to open mailbox:" + e.ToString(), _email, e);
            }
            finally
            {
                // Runs on success and on failure alike; _person and ads refer to the same COM
                // object, which is released here.
                if (System.Runtime.InteropServices.Marshal.IsComObject(_person)) System.Runtime.InteropServices.Marshal.ReleaseComObject(_person);
                if (System.Runtime.InteropServices.Marshal.IsComObject(ads)) System.Runtime.InteropServices.Marshal.ReleaseComObject(ads);
            }
        }

        public IDirectories GetDirectories()
        {
            if (!_isOpened)
                throw new DirectoryNotOpenException("Mailbox is not opened",_email);
            return new MailBoxFolders(_path, _session, this);        
        }
        public IDirectory Parent
        {
            get{ return _parent;}
        }
        // properties
        public string Path
        {
            get{return _path;}
        }
        public string Name
        {
            get{return _name;}
        }
        public string Email
        {
            get{return _email;}
        }
        public Session Session
        {
            get{return _session;}
        }
        public Metadata Metadata
        {
            get{ return _metadata;}
        }
        private void FillMetadata()
        {
            DirectorySearcher searcher = new DirectorySearcher();
            searcher.SearchRoot = _session.ActiveDirectoryObject;
            _metadata = new Metadata();
            if (_parent != null)
            {
                _metadata.Parent = _parent.Metadata;
            }
            _metadata.ContentType = "MailBox";
            if (0 == string.Compare(_email.Substring(_email.IndexOf("@") + 1), _session.Domain, true))
                _metadata.Href = _name;
            else
                _metadata.Href = _email;
            searcher.Filter = string.Format("(&(objectClass=user)(mail={0}))", _email);
            SearchResult result = searcher.FindOne();
            ArrayList al = new ArrayList();
            if (null != result)
            {
                foreach (DictionaryEntry prop in result.Properties)
                {
                    al.Add(new MetadataProperty(prop.Key.ToString(), ((ResultPropertyValueCollection)prop.Value)[0].ToString()));
                }
            }
            else
            {
                _metadata = null;
                throw new DirectoryOpenException("User with specified email in not found in Active Directory", _email, null);
            } 
            _metadata.Properties = (MetadataProperty[]) al.ToArray(typeof(MetadataProperty));
        }
    }
}
