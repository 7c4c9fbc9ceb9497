/*
 * Holds one logged-on connection to the mail store and directory, and serves as the server-side
 * entry point for browsing, backup and restore. Open must succeed first: it stores the
 * credentials, opens the public-folder ExOLEDB connection unless the registry says to skip it,
 * finds a home mailbox database and locates the address-list container. Browse, backup and restore
 * each run either synchronously or on a background thread. The threaded versions copy their
 * arguments into fields and return; callers then poll the is...Running properties and read the
 * result, error and progress properties.
 */
using System;
using System.IO;
using System.Collections;
using System.DirectoryServices;
using Microsoft.Win32;
using ADODB;
using Xceed.Zip;
using Xceed.FileSystem;
using System.Threading;



namespace ExchangeBackup
{
        /// <summary>
        /// Derives from MarshalByRefObject, so remote clients call this one instance in the server
        /// process. All progress and error state below lives here and is read by polling.
        /// </summary>
        public class Session:MarshalByRefObject                                         // Session object in server
        {
                string _user;
                string _password;
                string _domain;
                /// <summary>
                /// Kept apart from _domain because PublicStorePath builds on it, while _domain ends
                /// up holding the short domain passed to Open.
                /// </summary>
                string _fqdn;
                /// <summary>
                /// Set from the SkipPublicFolders registry value in Open; when true, no
                /// public-folder connection is made and _publicFoldersConnection stays null.
                /// </summary>
                bool skipPublic;
                /// <summary>
                /// Error text for the client. Each background task resets it when it starts, and
                /// the failure handlers append to it, so it can hold several messages.
                /// </summary>
                string _SessError;
                PublicFolders _publicFolders;
                MailBoxes _mailBoxes;
                /// <summary>
                /// Created once per session and reused by every backup or restore; their failure
                /// events are wired to this session in the constructor.
                /// </summary>
                BackupManager bm;
                RestoreManager rm;

                /// <summary>
                /// Opened once in Open and handed to every public-folder caller, whereas mailbox
                /// connections are opened per request.
                /// </summary>
                ADODB.Connection _publicFoldersConnection;
                ADODB.Connection _mailBoxConnection;

                bool _isOpened = false;
                
                string _publicFoldersPath;
                string _storePath = null;
		string _addressListStorePath = null;
                string _homemdb;

                /// <summary>
                /// Passed by reference to ClientIntr.checkNode on every backup and exposed through
                /// StoredArray.
                /// </summary>
                ArrayList tempStor;
                Thread backupThread;
                Thread restoreThread;

                /// <summary>
                /// Runs GetNodeCol for GetChildNodes; isProcessRunning reports whether it is still
                /// alive.
                /// </summary>
                Thread procThread;

                bool _rerrors = false;
                bool _berrors = false;
                       
                string _rerrmess = "";
                string _berrmess = "";

                bool _bwarn = false;
                string _bwarnmess = "";
        
        	bool infoMess = false;

                long lngLongItemCount = 0;
                // Server side methods

                string _CurNodeType = "";
                string _CurNodeName="";
                string _CurSaveNode="";
                string _BackupPath="";
                string _RestorePath="";

                string _CBackupObject="";
                double _ObjectCount=0;
                double _ObjectDoneCount=0;
                double _SubObjectCount=0;
                double _SubObjectDoneCount=0;
                int _ObjectSet=0;

                bool _overwriteMode = false;

                bool _backupRunning = false;
                bool _backupSucc = false;

                bool _restoreSucc = false;
                bool _restoreOverwrite = true;

                /// <summary>
                /// Replaced by GetNodeCol when a background listing finishes; until then it keeps
                /// the previous result, or null if none has finished.
                /// </summary>
                string[] retNodeList;

                string _restoreRecoverError = null;

                /// <summary>
                /// The failure events are subscribed here, before any backup or restore can be
                /// started, so every reported item failure reaches the handlers below.
                /// </summary>
                public Session()
                {
                        tempStor = new ArrayList();
                        bm = new BackupManager();
                        bm.BackupItemFailed += new BackuperItemFailedEventHandler(bm_CurBackupItemFailed);
                        rm = new RestoreManager();
                        rm.RestoreItemFailed += new RestorerItemFailedEventHandler(rm_RestoreItemFailed);
                        rm.CreateDirectoryFailed += new RestorerItemFailedEventHandler(rm_CreateDirectoryFailed);
                }

                /// <summary>
                /// Credentials must be non-null. _isOpened becomes true only if every step below
                /// succeeds, so any LogonException leaves the session not opened, which MailBox
                /// rejects.
                /// </summary>
                public void Open(string fqdn, string domain,string user, string password)
                {
                        if (domain==null)
                                throw new ArgumentNullException("domain");
                        if (user==null)
                                throw new ArgumentNullException("user");
                        if (password==null)
                                throw new ArgumentNullException("password");
                        _fqdn = fqdn; 
                        // _domain briefly holds the fqdn so the public-folder URL below is built
                        // from the fully qualified name. It is then replaced by the domain
                        // argument, which all directory lookups use.
                        _domain = fqdn;
                        _user = user;
                        _password = password;                        
                        _isOpened = false;
                        _storePath = null;
			_addressListStorePath = null;
                        
                        Xceed.FileSystem.Licenser.LicenseKey = "YOUR-XCEED-LICENSE-KEY";
                        Xceed.Zip.Licenser.LicenseKey = "YOUR-XCEED-LICENSE-KEY";

                        // Reset on every Open so a value from an earlier call never carries over.
                        // The key is tried first in the normal registry view, then under
                        // Wow6432Node.
                        skipPublic = false;
                        RegistryKey rk2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                        if (rk2 == null)
                        {
                            rk2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Quantum Tech, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                        }
                        
                        // A missing value makes GetValue return null, which Convert.ToBoolean
                        // turns into false, so public folders are connected by default.
                        if (rk2 != null)
                        {
                            skipPublic = Convert.ToBoolean(rk2.GetValue("SkipPublicFolders"));
                            rk2.Close();
                        }
                        
                        if(!skipPublic){
                                try
                                {
                                        _publicFoldersPath = "file://./backofficestorage/"+_domain+"/public folders/";
                                        _publicFoldersConnection = new ADODB.ConnectionClass();
                                        _publicFoldersConnection.Provider = "ExoleDb.DataSource";
                                        _publicFoldersConnection.Open(_publicFoldersPath,_user, _password, 0);
                                }
                                catch (System.Runtime.InteropServices.COMException e)
                                {
                                        _SessError = "Failed to connect to Exchange Server (public folder), " + e.Message;
                                        throw new LogonException("Failed to connect to Exchange Server (public folder). Error: "+e.Message, e);    
                                }
			}
                        _domain = domain;
                        
                        try
                        {
				// Binds to the domain root with the given credentials and takes the first user
				// that has a homeMDB. If no such user exists, FindOne returns null, the property
				// access throws, and this is reported as a logon failure.
				DirectoryEntry root = new DirectoryEntry("LDAP://"+_domain, _user, _password);
                                DirectorySearcher searcher =
                                    new DirectorySearcher(root, "(&(objectClass=user)(homeMDB=*))");
                                SearchResult r = searcher.FindOne();
                                _homemdb = r.Properties["homemdb"][0].ToString();
                                searcher.Dispose();
                                root.Close();
                        }
                        catch(Exception e)
                        {
                                _SessError = "Failed to connect to Exchange Server (Mailboxes), "+e.Message;
                                throw new LogonException("Failed to connect to Exchange Server(Mailboxes)", e);
                        }
                        // Mailbox store root, built from the lower-cased domain with a trailing
                        // slash; it is set only after the directory lookup has succeeded.
                        _storePath = "file://./backofficestorage/" + _domain.ToLower() + "/";
                        
                        // Turns the dotted domain into a distinguished name, e.g. "a.b" becomes
                        // "DC=a,DC=b". This is appended to the configuration-partition path of the
                        // mail services container.
                        string domainDN = "DC=" + String.Join(",DC=", _domain.Split('.'));
                        _addressListStorePath = string.Format("LDAP://CN={0},CN={1},CN={2},{3}",
           "microsoft exchange",
            "services",
               "configuration",
                domainDN);
                        // While the address-list lookup runs, SessionError holds the path being
                        // searched; the catch below replaces it with the failure text.
                        _SessError = _addressListStorePath;
                        try
			{
                                DirectoryEntry entry = new DirectoryEntry(_addressListStorePath, _user, _password, AuthenticationTypes.Secure);
                                bool bFound = false;
                                // First looks for the organization container among the services
                                // container's children. If none matches, entry stays on the
                                // services container and the next loop searches there instead.
                                foreach(DirectoryEntry org in entry.Children)
				{
				 	if (org.SchemaClassName == "msExchOrganizationContainer") 
					{
						entry = org ;
						break;
					}
				}

                                // Then looks for the address-lists container under the chosen
                                // entry. Only when it is found does _addressListStorePath switch
                                // to its full path; otherwise it keeps the configuration path
                                // built above.
                                foreach(DirectoryEntry org in entry.Children)
				{
				 	if (org.Name == "CN=Address Lists Container") 
					{
						entry = org ;
						bFound = true;
						break;
					}
				}
				if (bFound) 
					_addressListStorePath = entry.Path;
                                                                
                        }
			catch(Exception e)
			{
                                _SessError = "Failed to connect to Exchange Server(Addresslists), "+e.Message+" Detailed: "+e.ToString();
                                throw new LogonException("Failed to connect to Exchange Server(Addresslists)", e);
			}

                        _isOpened = true;
                }
                
                public bool IsOpened{
                        get{
                                return _isOpened;
                        }
                }
                public string SessionError{
                        get{
                                return _SessError;
                        }
                        set{
                                _SessError = value;
                        }
                }
                public string RestoreRecoverableError{
                        get{
                                return _restoreRecoverError;
                        }
                        set{
                                _restoreRecoverError = value;
                        }
                }
                public bool OverwriteMode{
                        get{
                                return _overwriteMode;
                        }
                        set{
                                _overwriteMode = value;
                        }
                }
                /// <summary>
                /// Polled by clients after initiateBackup; true only while the backup thread is
                /// alive, and false if no backup was ever started.
                /// </summary>
                public bool isBackupRunning{
                        get{
                                return backupThreadState();
                        }
                }
                public bool hasBackupWarning{
                        get{
                                return _bwarn;
                        }
                        set{
                                _bwarn = value;
                        }
                }
                public string BackupWarningMessage{
                        get{
                                return _bwarnmess;
                        }
                        set{
                                _bwarnmess = value;
                        }
                }
                public bool hasRestoreErrors{
                        get{
                                return _rerrors;
                        }
                        set{
                                _rerrors = value;
                        }
                }
                public string RestoreErrorMessage{
                        get{
                                return _rerrmess;
                        }
                        set{
                                _rerrmess = value;
                        }
                }
                public bool hasBackupErrors{
                        get{
                                return _berrors;
                        }
                        set{
                                _berrors = value;
                        }
                }
                public string BackupErrorMessage{
                        get{
                                return _berrmess;
                        }
                        set{
                                _berrmess = value;
                        }
                }
                public string CBackupObject{
                        get{
                                return _CBackupObject;
                        }
                        set{
                                _CBackupObject = value;
                        }
                }
                public double ObjectCount{
                        get{
                                return _ObjectCount;
                        }
                        set{
                                _ObjectCount = value;
                        }
                }
                public double ObjectDoneCount{
                        get{
                                return _ObjectDoneCount;
                        }
                        set{
                                _ObjectDoneCount = value;
                        }
                }
                public int ObjectSet{
                        get{
                                return _ObjectSet;
                        }
                        set{
                                _ObjectSet = value;
                        }
                }
                public double SubObjectCount{
                        get{
                                return _SubObjectCount;
                        }
                        set{
                                _SubObjectCount = value;
                        }
                }
                public double SubObjectDoneCount{
                        get{
                                return _SubObjectDoneCount;
                        }
                        set{
                                _SubObjectDoneCount = value;
                        }
                }
                /// <summary>
                /// Meaningful only once isBackupRunning is false: initiateBackup resets it to
                /// false, and the thread sets it as its very last step.
                /// </summary>
                public bool isBackupSuccess{
                        get{
                                return _backupSucc;
                        }
                }
                public bool isRestoreRunning{
                        get{
                                return restoreThreadState();
                        }                        
                }
                public bool isRestoreSuccess{
                        get{
                                return _restoreSucc;
                        }
                }
                /// <summary>
                /// True while the GetChildNodes thread runs; once it is false, getNodeList holds
                /// the new result.
                /// </summary>
                public bool isProcessRunning{
                        get{
                                return procThreadState();
                        }
                }
                public  long LongItemCount
                {
                        get{return lngLongItemCount;}
                        set{lngLongItemCount=value;}
                }
                public string[] getNodeList{
                        get{
                                return retNodeList;
                        }
                }
                /// <summary>
                /// Read-and-clear: returns the static BackupManager.BackupInfo text and empties it,
                /// so each piece of text is returned by only one call. Because the field is static,
                /// all sessions in the process share it.
                /// </summary>
                public string  getBackupInfo()
                {


                    String retStr = BackupManager.BackupInfo;

                    BackupManager.BackupInfo = "";
                                      
                    return retStr;
                }
                public void Close()
                {
                }
                /// <summary>
                /// Built from the fqdn given to Open, while MailBoxStorePath uses the domain
                /// argument; both return null until Open has stored a domain.
                /// </summary>
                public string PublicStorePath{
                        get{
                                if(_domain!=null)
                                        return "file://./backofficestorage/"+_fqdn+"/Public Folders";
                                else
                                        return null;
                        }
                }
                public string MailBoxStorePath{
                        get{
                                if(_domain!=null)
                                        return "file://./backofficestorage/"+_domain+"/MBX";
                                else
                                        return null;
                        }
                }
		public string AdressListStorePath{
			get{
				return _addressListStorePath;
			}
		}
                public Connection GetConnectwion(string sourcePath)
                {
                        if(_domain == null)
                                return null;
                        string prefix="file://./backofficestorage/";
                        string path = sourcePath.ToLower();
                        if(!path.StartsWith(prefix))
                        {
                                return null;
                        }
                        path = path.Substring(prefix.Length);
                        string[] segments = path.Split('/');
                        switch(segments[1])
                        {
                                case "public folders":
                                        return _publicFoldersConnection;
                                case "mbx":
                                        // Every mailbox request opens a fresh connection that the
                                        // caller owns; the session does not cache it.
                                        string connString =  prefix+segments[0]+"/mbx/"+segments[2];
                                        Connection conn = new ADODB.ConnectionClass();
                                        conn.Provider = "ExoleDb.DataSource";
                                        conn.Open(connString,_user,_password,0);
                                        return conn;
                        }
                        return null;
                }
                /// <summary>
                /// Classifies a store URL as MailBox, MailBoxFolder, PublicFolder or AddressList.
                /// Null or empty input throws ArgumentNullException, and a path that matches none
                /// of the cases throws FormatException.
                /// </summary>
                public string GetResourceTypeByPath(string resourcePath)	
                {
                        if(resourcePath==null ||resourcePath=="")
                                throw new ArgumentNullException(resourcePath);
                        string tmp="";
                        int pos = resourcePath.IndexOf("/./",0);
                        if(pos>=0)
                        {
                                string a = resourcePath.Substring(0,pos);
                                tmp = a + resourcePath.Substring(pos+2, resourcePath.Length - pos - 2);
                        }
                        else
                        {	
                                // Without "/./" the type is decided by substring alone. mbx/ is
                                // checked first, so a path containing both mbx/ and public
                                // folders/ counts as a mailbox folder. A path matching none of
                                // these falls through to the URI parsing below.
                                tmp = resourcePath.ToLower();
                                if(tmp.IndexOf("mbx/",0)>=0)
                                        return "MailBoxFolder";
                                if(tmp.IndexOf("public folders/",0)>=0)
                                        return "PublicFolder";
				if(tmp.IndexOf("adr//",0)>=0)
					return "AddressList";
                        }

			string path = tmp.ToLower();
                        Uri uri;
                        try
                        {
                                 uri = new Uri(path);
                        }catch(UriFormatException e)
                        {
                            throw new FormatException(resourcePath+"is not valid URI path",e);
                        }
                        if(!uri.AbsolutePath.EndsWith("/"))
                            throw new FormatException(resourcePath+"is not a folder");
                        // In the example above the segments are "/", "a.b/", "mbx/" and "user/".
                        // Four is the minimum, and the store name is always Segments[2].
                        if(uri.Segments.Length < 4)
                            throw new FormatException(resourcePath+"is too small");
                        switch(uri.Segments[2])
                        {
                                case "mbx/":
                                        // Exactly four segments means the mailbox itself; anything
                                        // deeper, such as a trailing "inbox/", is a folder inside
                                        // it.
                                        if(uri.Segments.Length > 4)
                                                return "MailBoxFolder";
                                        else
                                                return "MailBox";
                                // Uri escapes the space in "public folders", so the segment is
                                // matched in its escaped form.
                                case "public%20folders/":
                                        return "PublicFolder";
				case "adr/":
					return "AddressList";
                        }
			throw new FormatException(resourcePath+"is not valid Exchanger Server resource path");
                }
                public Connection PublicFolderConnection{
                        get{
                                return _publicFoldersConnection;
                        }
                }
                /// <summary>
                /// Opens a new connection to &lt;MailBoxStorePath&gt;/&lt;mailBoxName&gt; on every
                /// call and stores it in _mailBoxConnection, replacing any earlier reference.
                /// </summary>
                public Connection MailBoxConnection(string mailBoxName)
                {
                        _mailBoxConnection = new ADODB.ConnectionClass();
                        _mailBoxConnection.Provider = "ExoleDb.DataSource";
                        _mailBoxConnection.Open(MailBoxStorePath+"/"+mailBoxName,_user,_password,0);
                        return _mailBoxConnection;
                }
                #region OLD METHODS                
                /// <summary>
                /// Each access builds a new wrapper over this session; nothing is cached.
                /// </summary>
                public PublicFolders PublicFolders{
                        get{
                                return new PublicFolders(_publicFoldersPath,this,null);
                        }
                }
                public MailBoxes MailBoxes{
                        get{
                                return new MailBoxes(this);
                        }
                }
		public AddressLists GetAdressLists(){
			return new AddressLists(AdressListStorePath, this, null);
		}
                #endregion OLD METHODS


                /// <summary>
                /// Synchronous node listing. On failure it returns the single entry "Error in
                /// Opening Object" and leaves the exception text in SessionError, so callers must
                /// check for that marker rather than catch an exception.
                /// </summary>
                public string[] GetNodes(string strNodeType, string strNodeName)
                {

                        string[] strMsg;
                        try
                        {
                                strMsg = ClientIntr.getNodes(strNodeType, strNodeName, this);
                        }
                        catch(Exception exp)
                        {
                                _SessError = exp.Message;
                                strMsg = new string[]{"Error in Opening Object"};
                        }
                        return strMsg;

                }

                /// <summary>
                /// Background version of GetNodes. The arguments are stored in fields because
                /// ThreadStart passes none; poll isProcessRunning and then read getNodeList.
                /// </summary>
                public void GetChildNodes(string strNodeType, string strNodeName)
                {
                        _CurNodeType = strNodeType;
                        _CurNodeName = strNodeName;



                        procThread = new Thread(new ThreadStart(GetNodeCol));
                        procThread.IsBackground = true;
                        procThread.Start();
                        return;


                }
                /// <summary>
                /// Clears SessionError first, so that afterwards it reflects only this listing.
                /// Publishing the result, or the error marker, to retNodeList is its last step.
                /// </summary>
                private void GetNodeCol()
                {
                        _SessError="";
                        string[] strMsg;
                        try
                        {
                                strMsg = ClientIntr.getNodes(_CurNodeType, _CurNodeName, this);
                        }
                        catch(Exception exp)
                        {
                                _SessError = exp.Message;
                                strMsg = new string[]{"Error in Opening Object"};
                        }
                        retNodeList = strMsg;
                }
                /// <summary>
                /// Restore failures: _rerrmess keeps only the latest failing item and its message,
                /// while SessionError accumulates every message without separators.
                /// </summary>
                private void rm_CreateDirectoryFailed(object sender, RestorerItemFailedEventArgs e)
                {
                        _rerrmess = e.ItemPath + e.Exception.Message;
                        _rerrors = true;
                        _SessError += e.Exception.Message;
                }
                /// <summary>
                /// Same bookkeeping as a failed directory creation, applied to a failed restore
                /// item.
                /// </summary>
                private void rm_RestoreItemFailed(object sender, RestorerItemFailedEventArgs e)
                {
                        _rerrmess = e.ItemPath + e.Exception.Message;
                        _rerrors = true;
                        _SessError += e.Exception.Message;
                }
                /// <summary>
                /// Backup item failures: only the latest item stays in _berrmess, while
                /// SessionError gathers all messages separated by spaces.
                /// </summary>
                private void bm_CurBackupItemFailed(object sender, BackuperItemFailedEventArgs e)
                {

                        _berrmess = e.ItemPath + " " + e.Exception.Message;
                        _berrors = true;

                        _SessError = _SessError + " " + e.Exception.Message;
                        
                }
                /// <summary>
                /// Counterpart of bm_CurBackupItemFailed that takes plain strings; its effect on
                /// the error fields is identical.
                /// </summary>
                public void backupErrorNotify(string itemPath, string excpMess)
                {
                        _berrmess = itemPath + " " + excpMess;
                        _berrors = true;

                        _SessError = _SessError + " " + excpMess;
                        

                }
                /// <summary>
                /// Counterpart of rm_RestoreItemFailed that takes plain strings, with the same
                /// effect on the restore error fields.
                /// </summary>
                public void restoreErrorNotify(string itemPath, string excpMess)
                {
                        _rerrmess = itemPath + excpMess;
                        _rerrors = true;
                        _SessError += excpMess;
                }


                /// <summary>
                /// Starts a restore in the background and returns at once. _restoreSucc is reset
                /// before the thread starts, so a client polling isRestoreSuccess never sees the
                /// previous run's result; read it after isRestoreRunning turns false.
                /// </summary>
                public void initiateRestore(string strRestorePath, bool ROverwrite)
                {
                        _RestorePath = strRestorePath;
                        _restoreOverwrite = ROverwrite;
                        _restoreSucc = false;

                        restoreThread = new Thread(new ThreadStart(startRestore));
                        restoreThread.IsBackground = true;
                        restoreThread.Start();
                }
                private void startRestore()
                {
                        // Clears the error flag before ExRestore so only failures from this run
                        // count. Success below means neither a failure event nor an exception set
                        // _rerrors.
                        _rerrors = false;
                        _SessError="";
                        
                        RestoreMode usedMode;
                        if (_restoreOverwrite)
                                usedMode = RestoreMode.Overwrite;
                        else
                                usedMode = RestoreMode.Append;


                        try{
                        	
                        	
                                rm.ExRestore(_RestorePath, this, usedMode);
                                
                                
                                
                                }catch(Exception exp)
                        {
                                _SessError += exp.Message;
                                // An exception that escapes ExRestore is also appended to
                                // RestoreErrorMessage, after any item message already there.
                                RestoreErrorMessage += exp.Message;
                                _rerrors = true;
                        }

                        _restoreSucc = !_rerrors;

                }




                /// <summary>
                /// Configures the static BackupManager settings: client database, set id, temp
                /// path, exclude list and the registry limits. It then starts startBackup on a
                /// background thread. Because these settings are static, they apply to every
                /// session in the process until the next call overwrites them.
                /// </summary>
                public void initiateBackup(string strNodeType, string strNodeName, string strSaveNode, string TempPath,
                                            string strBackupPath, bool oMode, long SetID, string mdbPath, string exList)
                {
                    int tlimit = 1000;
                    _CurNodeType = strNodeType;
                    _CurNodeName = strNodeName;
                    _CurSaveNode = strSaveNode;
                    _BackupPath = strBackupPath;
                    _overwriteMode = oMode;
                    BackupManager.ClientDB = mdbPath;
                    BackupManager.SetID = SetID;
                    BackupManager.TempPath = TempPath;
                    BackupManager.ExcludeList = exList;
                    int limitScan = 0;

                    string agentPath = null;
                    bool isExch2007 = false;
                    string strForceFull = "false";

                    int iLimit = 0;

                    try
                    {
                        // The client database's folder, given a trailing separator by AppendBS, is
                        // where ExchIncremental.ini is looked for.
                        agentPath = BackupManager.AppendBS(System.IO.Path.GetDirectoryName(mdbPath));
                        // Same two-view key lookup as in Open. If neither key exists, rk2 is null:
                        // the 64Bit step still falls back to the ini file, but the ZipLimit read
                        // throws and the outer catch applies the defaults.
                        RegistryKey rk2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                        if (rk2 == null)
                        {
                            rk2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Quantum Tech, Inc.\\Remote Backup\\Plugins\\Exchange Server", true);
                        }
                        try
                        {
                            string str = null;
                            if (rk2 != null)
                            {
                                // When the 64Bit value is present and non-empty, it decides
                                // isExch2007, and only the exact string "True" turns it on. When
                                // it is absent or empty, the presence of ExchIncremental.ini
                                // decides. A non-string value makes the cast throw, and the catch
                                // falls back to the ini check.
                                str = (string)rk2.GetValue("64Bit");
                            }

                            if (str != null && str != "")
                            {
                                if (str == "True")
                                    isExch2007 = true;
                            }
                            else
                            {
                                if (System.IO.File.Exists(agentPath + "ExchIncremental.ini"))
                                    isExch2007 = true;
                            }

                        }
                        catch (Exception e)
                        {
                            if (System.IO.File.Exists(agentPath + "ExchIncremental.ini"))
                            {
                                isExch2007 = true;
                            }
                        }

                        // ZipLimit

                        object data = rk2.GetValue("ZipLimit", tlimit);
                        object dataInc = rk2.GetValue("IncrementLimit", limitScan);
                        // A missing ZipLimit value under an existing key gives the 1000 default,
                        // as a failure of this block does.
                        tlimit = Convert.ToInt32(data);
                        limitScan = Convert.ToInt32(dataInc);

                        // Compared case-insensitively below, so "True" and "TRUE" both force a
                        // full backup. A missing value converts to an empty string and means
                        // false.
                        strForceFull = Convert.ToString(rk2.GetValue("ForceFull"));
                        rk2.Close();

                    }
                    catch (Exception e)
                    {
                        // Any failure in the registry reads resets all three settings together to
                        // 1000, 0 and false. isExch2007 keeps whatever was decided before the
                        // failure.
                        tlimit = 1000;
                        limitScan = 0;
                        strForceFull = "false";
                    }

                    BackupManager.ZipMaxLimit = tlimit;

                    BackupManager.IncrementScanLimit = limitScan;
                    BackupManager.isExch2007 = isExch2007;

                    if (strForceFull.ToLower() == "true")
                        BackupManager.ForceFull = true;
                    else
                        BackupManager.ForceFull = false;

                    // Progress counters are zeroed and _backupSucc is cleared before the thread
                    // starts, so pollers never see figures from an earlier run.
                    _CBackupObject = "";
                    _ObjectCount = 0;
                    _ObjectDoneCount = 0;
                    _ObjectSet = 0;
                    _SubObjectCount = 0;
                    _SubObjectDoneCount = 0;
                    _backupSucc = false;

                    backupThread = new Thread(new ThreadStart(startBackup));
                    backupThread.IsBackground = true;
                    backupThread.Start();

                }

                /// <summary>
                /// Thread body for initiateBackup: runs ClientIntr.checkNode with the fields
                /// captured there and records its boolean as the overall result. An exception
                /// counts as failure and adds its text to SessionError.
                /// </summary>
                private void startBackup()
                {
                        _SessError="";
                        bool retValue;
                        try{
                                BackupMode usedMode;
                                if (_overwriteMode)
                                        usedMode = BackupMode.Overwrite;
                                else
                                        usedMode = BackupMode.Append;

                                
                                retValue = ClientIntr.checkNode(_CurNodeType, _CurNodeName,_CurSaveNode, this, ref tempStor, bm,_BackupPath,usedMode );
                                
                        }catch(Exception exp)
                        {
                            _SessError += exp.Message;
                            retValue = false;
                        }finally {
                            // Runs even on failure or when cancelBackup aborts the thread, so the
                            // static client database connection is closed after every threaded
                            // run.
                            BackupManager.closeDBConn();
                        }

                        // Not reached when the thread is aborted, so a cancelled backup keeps the
                        // false that initiateBackup set.
                        _backupSucc = retValue;
                      
                }
                /// <summary>
                /// The result ends up equal to IsAlive: false before the thread starts and after it
                /// ends, true while it runs. restoreThreadState and procThreadState apply the same
                /// test to their own threads.
                /// </summary>
                private bool backupThreadState()
                {
                        bool retValue = false;
                        if(backupThread == null)
                                return false;
                        if(((backupThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0))
                                retValue = false;
                        if(backupThread.IsAlive)
                                retValue = true;
                        return retValue;         

                }

                private bool restoreThreadState()
                {
                        bool retValue = false;
                        if(restoreThread == null)
                                return false;
                        if(((restoreThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0))
                                retValue = false;
                        if(restoreThread.IsAlive)
                                retValue = true;
                        return retValue; 
                }

                private bool procThreadState()
                {
                        bool retValue = false;
                        if(procThread == null)
                                return false;
                        if(((procThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) != 0))
                                retValue = false;
                        if(procThread.IsAlive)
                                retValue = true;
                        return retValue; 
                }


                /// <summary>
                /// Requires a prior initiateBackup, because backupThread is null until then. Abort
                /// raises ThreadAbortException in the worker, and Join blocks until the worker has
                /// unwound, including the finally in startBackup.
                /// </summary>
                public void cancelBackup()
                {
                        if(backupThread.IsAlive)
                        {
                                backupThread.Abort();
                                backupThread.Join();
                        }
                }
                /// <summary>
                /// Same as cancelBackup, but for the restore thread; it needs a prior
                /// initiateRestore.
                /// </summary>
                public void cancelRestore()
                {
                        if(restoreThread.IsAlive)
                        {
                                restoreThread.Abort();
                                restoreThread.Join();
                        }
                }

                
                
                /// <summary>
                /// Synchronous backup on the caller's thread. It uses the mode from OverwriteMode
                /// and whatever static BackupManager settings the last initiateBackup left, and
                /// returns checkNode's result directly.
                /// </summary>
                public bool startBackup(string strNodeType, string strNodeName, string strSaveNode, string strBackupPath)
                {
                        _SessError="";
                        bool retValue;
                        try{

                                BackupMode usedMode;
                                if (_overwriteMode)
                                        usedMode = BackupMode.Overwrite;
                                else
                                        usedMode = BackupMode.Append;

                                retValue = ClientIntr.checkNode(strNodeType, strNodeName,strSaveNode, this, ref tempStor, bm,strBackupPath,usedMode );
                        }catch(Exception exp)
                        {
                                _SessError += exp.Message;
                                retValue = false;
                        }

                        return retValue;
                        
                }


                /// <summary>
                /// Synchronous restore that returns true when no failure event or exception
                /// occurred. An escaping exception is added to SessionError only, and
                /// isRestoreSuccess is left unchanged.
                /// </summary>
                public bool startRestore(string strRestorePath, bool rOverwrite)
                {
                        _rerrors = false;
                        _SessError="";
                        
                        
                        RestoreMode usedMode;
                        if (rOverwrite)
                                usedMode = RestoreMode.Overwrite;
                        else
                                usedMode = RestoreMode.Append;


                        try{
                                rm.ExRestore(strRestorePath, this, usedMode);
                        }catch(Exception exp)
                        {
                                _SessError += exp.Message;
                                _rerrors = true;
                        }

                        return !_rerrors;
                }
                /// <summary>
                /// Creates a new entry on every access, bound to the domain root with the session
                /// credentials and secure authentication; MailBox uses it as its search root.
                /// </summary>
                public DirectoryEntry ActiveDirectoryObject{
                        get{
                                return new DirectoryEntry("LDAP://" + _domain, _user, _password, AuthenticationTypes.Secure);
                        }
                }
                public string Domain{
                        get{
                                return _domain;
                        }
                }
                public string HomeMDB
                {
                        get{
                                return _homemdb;
                        }
                }
                public string User{
                        get{
                                return _user;
                        }
                }
                public string Password{
                        get{
                                return _password;
                        }
                }
                /// <summary>
                /// Returns the list as it stands now; checkNode receives it by reference and may
                /// replace it.
                /// </summary>
                public ArrayList StoredArray{
                        get{
                                return tempStor;
                        }
                }
        }
}
