/*
 * Lists and looks up the child folders of a mailbox folder URL in the store, using the session's
 * credentials. Enumeration runs an ExOLEDB query for items marked as folders each time
 * GetEnumerator is called and wraps every returned href in a MailBoxFolder. The indexer instead
 * opens one child URL through CDO and accepts it only if it is a collection. Both give the new
 * folders the parent passed to the constructor, and each member releases the COM objects it
 * creates before returning.
 */
using System;
using System.Collections;
using ADODB;
using CDO;
using System.Runtime.InteropServices;

namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for MailBoxFolders.
	/// </summary>
	public class MailBoxFolders:IDirectories
	{
        private ArrayList _items=null;
        private string _path=null;
        private Session _session=null;
        private IDirectory _parent=null;

        public MailBoxFolders(string path,Session session,IDirectory parent)
        {
            _path=path;
            _session=session;
            _parent=parent;
        }

        #region IDirectories Members

        /// <summary>
        /// Always zero, whatever the folder holds; the number of children is only known by
        /// enumerating.
        /// </summary>
        public int Count
        {
            get
            {
                return 0;
            }
        }

        public IDirectory this[string path]
        {
            get { 
                // path is appended to the base path unchanged, so the base is expected to end with
                // a slash; the result gets one, as the folder URLs that FillFolders lists.
                string uri=_path+path;
                if(!uri.EndsWith("/"))
                    uri+="/";
                IItem item=new ItemClass();
                IDataSource ds=(IDataSource)item;

                try
                {
                    ds.Open(uri,null,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adOpenIfExists,RecordOpenOptionsEnum.adOpenSource,_session.User,_session.Password);
                    // Anything that opens but is not a collection ends in the InvalidCastException
                    // below; a failed open propagates the COM error unchanged.
                    if(item.IsCollection)
                    {
                        // A folder found this way is a mailbox folder, as those FillFolders lists.
                        return new MailBoxFolder(uri,_session,_parent);
                    }
                    throw new InvalidCastException(uri + " is not a folder");
                }
                finally
                {
                    // Runs after the return as well as after a throw; the returned folder keeps
                    // only the URI, not this COM item.
                    if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                }
            }
            
        }

        public IDirectory Parent
        {
            get { return _parent; }
            
        }

        #endregion

        #region IEnumerable Members

        public IEnumerator GetEnumerator()
        {
            // The query reruns on every enumeration, so each call replaces the previous list with
            // the store's current contents.
            FillFolders();
            return _items.GetEnumerator();
        }

        #endregion

        private void FillFolders()
        {
            ADODB.Connection con;
            ADODB.Recordset recordSet;

            string href=_path;
            // The connection is opened on the URL without its trailing slash, while the query
            // below names the folder by the path as given.
            if(href.EndsWith("/")) href=href.Substring(0,href.Length-1);

            con=new ADODB.ConnectionClass();
            recordSet=new ADODB.RecordsetClass();
            
            try
            {
                con.Provider="ExoleDb.DataSource";
                con.Open(href,_session.User,_session.Password,0);

                _items=new ArrayList();
                String sql;
                MailBoxFolder fd;

                sql =  "";
                sql += " SELECT \"DAV:href\"";
                sql = sql + " FROM \"" + _path + "\"";
                sql +=" WHERE \"DAV:isfolder\" = true";
        	
                recordSet.Open(sql,con,CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
                if(!recordSet.EOF)
                {
                    recordSet.MoveFirst();
                    while(!recordSet.EOF)
                    {
                        // A slash is appended to each href so child URLs end with one, like those
                        // the indexer builds.
                        fd=new MailBoxFolder(recordSet.Fields[0].Value.ToString()+"/",_session,_parent);
                        _items.Add(fd);
                        recordSet.MoveNext();
                    }
                }
            }
            catch(Exception exp)
            {
                if(null!=_items) _items.Clear();
                // The original exception's full text, stack trace included, becomes the message of
                // a plain Exception; its type is not kept.
                throw new Exception(exp.ToString());
            }
            finally
            {
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==con.State)
                {
                    con.Close();
                }

                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==recordSet.State)
                {
                    recordSet.Close();
                }
                if (Marshal.IsComObject(con)) Marshal.ReleaseComObject(con);
                if (Marshal.IsComObject(recordSet)) Marshal.ReleaseComObject(recordSet); 
            }
            
        }
    }
}
