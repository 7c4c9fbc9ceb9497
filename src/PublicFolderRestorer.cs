/*
 * Restores one public folder's items and properties from a backup directory into the store through
 * ExOLEDB and CDO. Init must supply the backup directory, the folder's Metadata and the session
 * before anything else, since every other member reads those fields. DirectoryExist,
 * CreateDirectory and UpdateDirectory locate, create or rewrite the folder at the public store
 * path plus the metadata href, copying a fixed set of folder properties. Restore clears the folder
 * first in Overwrite mode, skips items already present in Append mode and saves the other
 * backed-up items, reporting failures through RestoreItemFailed instead of throwing.
 */
#define DEBUG

namespace ExchangeBackup{
    using System;
    using System.Diagnostics;
    using ADODB;
    using CDO;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Summary description for PublicFolderRestorer.
    /// </summary>
    public class PublicFolderRestorer:IRestorer
    {
        private Session _session=null;
        private Metadata _metadata=null;
        private string _backupPath=null;

        /// <summary>
        /// Receives every failure Restore catches, carrying the item name or the folder URL and the
        /// exception.
        /// </summary>
        public event RestorerItemFailedEventHandler RestoreItemFailed;

        /// <summary>
        /// With no subscriber attached, the failure is dropped.
        /// </summary>
        protected void OnItemFailed(RestorerItemFailedEventArgs e)
        {
           if(null!=RestoreItemFailed)
           {
               RestoreItemFailed(this,e);
           }
        }

        #region IRestorer Members

        /// <summary>
        /// Only stores the references; nothing is opened or checked until the other members run.
        /// </summary>
        public void Init(string backupPath, Metadata metadata, Session session)
        {
            _backupPath=backupPath;
            _metadata=metadata;
            _session=session;
        }

        /// <summary>
        /// A failure to open the connection, to update the folder or to list the backup files stops
        /// the whole restore and is reported once with the folder URL. A failing item is reported
        /// with its name, and the loop goes on to the next file.
        /// </summary>
        public void Restore(RestoreMode mode)
        {
            // The folder URL ends with a slash, so item URIs built later append the item name to it.
            string folderUrl=_session.PublicStorePath+"/"+_metadata.Href+"/";

            //open public folder connection
            ADODB.ConnectionClass con=new ConnectionClass();
            ADODB.Recordset recordSet;
            String sql;
            ADODB.Record record;
            String href;
            string[] docFiles;

            try
            {
                con.Provider="ExoleDb.DataSource";
                // UpdateDirectory opens its own connection to the folder; this one serves the
                // delete query, the existence checks and the item saves.
                con.Open(folderUrl,_session.User,_session.Password,0);

                //If restore mode is Overwrite then delete all the messages in the folder
                if(RestoreMode.Overwrite==mode)
                {
                    //update public folder information
                    UpdateDirectory();

                    //delete public folder's messages
                    recordSet=new ADODB.RecordsetClass();
                            
                    try
                    {
                        sql =  "";
                        sql += " SELECT \"DAV:href\"";
                        sql += " FROM \"" + folderUrl + "\"";
        			
                        // Lists the href of every item in the folder; a forward-only cursor is
                        // enough because the rows are read once, in order.
                        recordSet.Open(sql,con,CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
                        record=new ADODB.RecordClass();
			
                        // The folder itself is opened read-write so DeleteRecord can remove each
                        // listed child by its href.
                        record.Open(folderUrl,con, ConnectModeEnum.adModeReadWrite,RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,null,null);
                        if(!recordSet.EOF)
                        {
                            recordSet.MoveFirst();
                            while(!recordSet.EOF)
                            {
                                href=recordSet.Fields[0].Value.ToString();
                                // The false argument is DeleteRecord's async flag, so each
                                // deletion completes before the next row is read.
                                record.DeleteRecord(href,false);
                                recordSet.MoveNext();
                            }
                        }
                        record.Close();
                        if (Marshal.IsComObject(record)) Marshal.ReleaseComObject(record);

                    }
                    catch(Exception e)
                    {
                        // Written to the debug output even in release builds, because the file
                        // defines DEBUG at its top.
                        Debug.WriteLine(e.Message);
                        // Items that could not be deleted stay in the folder, so this is reported.
                        OnItemFailed(new RestorerItemFailedEventArgs(folderUrl,e));
                    }
                    finally
                    {
                        if (Marshal.IsComObject(recordSet)) Marshal.ReleaseComObject(recordSet);
                    }
                }


                //store messages in folder accroding to .item files
                docFiles=Directory.GetFiles(_backupPath,"*.item.rbexag");
                // Only files ending in .item.rbexag directly in the backup directory are restored;
                // subdirectories are not searched.
                for(int i=0;i<docFiles.Length;i++)
                {
                    string fileName=docFiles[i];
                    string itemName=Path.GetFileName(fileName);
                    // Drops the 12-character .item.rbexag suffix, so Report.eml.item.rbexag
                    // restores as Report.eml in the folder.
                    itemName=itemName.Substring(0,itemName.Length-12);

                    //skip the metadata file
                    if(0!=string.Compare(Configuration.MetaDataFileName,itemName,true))
                    {
                        IDataSource item=null;
                        string uri=folderUrl+itemName;

                        //if append mode and the item exists then not store
                        if(mode==RestoreMode.Append)
                        {
                            IDataSource ds=null;
                            try
                            {
                                ds=new ItemClass();
                                // Opening succeeds only if the item already exists; continue then
                                // skips it, and the finally block still releases the probe before
                                // the next file.
                                ds.Open(uri,con,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource,null,null);
                                continue;
                            }
                            catch
                            {

                            }
                            finally
                            {
                                if(null!=ds)
                                    if (Marshal.IsComObject(ds)) Marshal.ReleaseComObject(ds);
                            }
                        }
                        try
                        {
                            // RestoreManager turns the backed-up stream into a CDO item, and
                            // adCreateOverwrite replaces any item already at the URI, so outside
                            // Append mode an existing item of the same name is replaced.
                            item = RestoreManager.RestoreItem(File.OpenRead(fileName));
                            item.SaveTo(uri, con, ConnectModeEnum.adModeWrite, RecordCreateOptionsEnum.adCreateOverwrite,RecordOpenOptionsEnum.adOpenSource,null,null);

                            //distribution lists need their members written separately
                            if(((IItem)item).ContentClass=="urn:content-classes:group")
                            {
                                WebDavProp webDav=new WebDavProp(uri,new System.Net.NetworkCredential(_session.User,_session.Password,_session.Domain));
                                // The members come from the metadata stored in the same backup
                                // file and are written over WebDAV with the session's domain
                                // credentials, after the item itself has been saved.
                                Metadata itemMetadata=RestoreManager.GetMetadataFromZip(File.OpenRead(fileName));
                                string members=itemMetadata.GetProperty("http://schemas.microsoft.com/mapi/dlmembers");
                                webDav.SetResponseXml(uri,"dlmembers",members);
                            }
                        }
                        catch(Exception exp2)
                        {
                            // Keyed by the item name, not the full URI, so handlers see which
                            // backup entry failed.
                            RestorerItemFailedEventArgs args=new RestorerItemFailedEventArgs(itemName,exp2);
                            OnItemFailed(args);
                        }
                        finally
                        {
                            if(null!=item)
                                if (Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                RestorerItemFailedEventArgs args=new RestorerItemFailedEventArgs(folderUrl,ex);
                OnItemFailed(args);
            }
            finally
            {
                // The connection is closed only if it got open; ReleaseComObject then runs in
                // every case.
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==con.State)
                    con.Close();

                if (Marshal.IsComObject(con)) Marshal.ReleaseComObject(con);
                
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
        /// Reports true when the folder at the public store path plus href opens through the
        /// session's shared public folder connection. Only a COMException maps to false, after its
        /// text is stored on the session; other exceptions propagate, and the folder is released
        /// either way.
        /// </summary>
        public bool DirectoryExist()
        {
            IFolder folder=new CDO.FolderClass();
            IDataSource selfDs=folder as IDataSource;

            try
            {
               selfDs.Open(_session.PublicStorePath+_metadata.Href,_session.PublicFolderConnection,ConnectModeEnum.adModeRead, RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,null,null);
            }
            catch(System.Runtime.InteropServices.COMException exp)
            {
                _session.SessionError=exp.ToString();
               return false;
            }
            finally
            {
                if (Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
            }

            return true;
        }

        public void CreateDirectory()
        {
            string folderUrl=_session.PublicStorePath+_metadata.Href;
            ADODB.ConnectionClass connection=new ConnectionClass();
            ADODB.Record record=new RecordClass();

            try
            {
                connection.Provider="ExoleDb.DataSource";
                connection.Open(folderUrl,_session.User,_session.Password,0);
                // adCreateCollection creates a folder at the URL, rather than a plain item, before
                // its properties are set.
                record.Open(folderUrl,connection,ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adCreateCollection, RecordOpenOptionsEnum.adOpenSource,null,null);

                MetadataProperty mp;
                // Only the properties named in the cases below are written back; the href and any
                // other names are ignored.
                MetadataProperty[] mpList=_metadata.Properties;
                for(int i=0;i<mpList.Length;i++)
                {
                    mp=mpList[i];
                    switch(mp.Name)
                    {
                        case "DAV:contentclass":
                            record.Fields["DAV:contentclass"].Value=mp.Value;
                            break;
                        case "DAV:comment":
                            record.Fields["DAV:comment"].Value=mp.Value;
                            break;
                        case "DAV:href":
                            break;
                        case "DAV:ishidden":
                        // A hidden flag is only ever set, never cleared: a false value leaves the
                        // new folder's default.
                        bool isHidden=Convert.ToBoolean(mp.Value);
                            if(isHidden) record.Fields["DAV:ishidden"].Value=true;
                            break;
                        case "http://schemas.microsoft.com/exchange/outlookfolderclass":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        case "http://schemas.microsoft.com/exchange/ntsecuritydescriptor":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        case "http://schemas.microsoft.com/exchange/adminfolderdescription":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        default:
                            break;
                    }
                   
                }
                // Nothing reaches the store until this update commits all the field changes at
                // once.
                record.Fields.Update();
            }
            catch(Exception exp)
            {
               // Any failure, including a folder that cannot be created, is rethrown with the
               // folder URL.
               throw new RestorerCreateDirectoryException("Failed to create public folder",folderUrl,exp);
            }
            finally
            {
                //close resource
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==connection.State)
                {
                    connection.Close();
                }
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==Convert.ToInt32(record.State))
                {
                    record.Close();
                }
                if (Marshal.IsComObject(connection)) Marshal.ReleaseComObject(connection);
                if (Marshal.IsComObject(record)) Marshal.ReleaseComObject(record);
            }
        }

        /// <summary>
        /// Same property copy as CreateDirectory, but on an existing folder: adFailIfNotExists
        /// makes a missing folder fail. Restore calls this in Overwrite mode before deleting the
        /// items.
        /// </summary>
        public void UpdateDirectory()
        {
            string folderUrl=_session.PublicStorePath+_metadata.Href;
            ADODB.ConnectionClass connection=new ConnectionClass();
            ADODB.Record record=new RecordClass();

            try
            {
                connection.Provider="ExoleDb.DataSource";
                connection.Open(folderUrl,_session.User,_session.Password,0);
                record.Open(folderUrl,connection,ConnectModeEnum.adModeReadWrite, RecordCreateOptionsEnum.adFailIfNotExists, RecordOpenOptionsEnum.adOpenSource,_session.User,_session.Password);

                MetadataProperty mp;
                MetadataProperty[] mpList=_metadata.Properties;
                for(int i=0;i<mpList.Length;i++)
                {
                    mp=mpList[i];
                    switch(mp.Name)
                    {
                        case "DAV:contentclass":
                            record.Fields["DAV:contentclass"].Value=mp.Value;
                            break;
                        case "DAV:comment":
                            record.Fields["DAV:comment"].Value=mp.Value;
                            break;
                        case "DAV:href":
                            break;
                        case "DAV:ishidden":
                            bool isHidden=Convert.ToBoolean(mp.Value);
                            // As in CreateDirectory, a false hidden flag leaves an already hidden
                            // folder hidden.
                            if(isHidden) record.Fields["DAV:ishidden"].Value=true;
                            break;
                        case "http://schemas.microsoft.com/exchange/outlookfolderclass":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        case "http://schemas.microsoft.com/exchange/ntsecuritydescriptor":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        case "http://schemas.microsoft.com/exchange/adminfolderdescription":
                            record.Fields[mp.Name].Value=mp.Value;
                            break;
                        default:
                            break;
                    }
                   
                }
                record.Fields.Update();
            }
            catch(Exception exp)
            {
                // Thrown to the caller; inside Restore it is caught and reported, which ends that
                // restore before any item is written.
                throw new RestorerCreateDirectoryException("Failed to update a public folder's properties",folderUrl,exp);
            }
            finally
            {
                //close resource
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==connection.State)
                {
                    connection.Close();
                }
                if(Convert.ToInt32(ObjectStateEnum.adStateOpen)==Convert.ToInt32(record.State))
                {
                    record.Close();
                }
                if (Marshal.IsComObject(connection)) Marshal.ReleaseComObject(connection);
                if (Marshal.IsComObject(record)) Marshal.ReleaseComObject(record);
            }
        }
        #endregion
    }
}
