namespace ExchangeBackup
{
	using System.IO;
    using System;
    using System.Text;
    using System.Collections;

    /// <summary>
    /// Summary description for RestoreManager.
    /// </summary>
    public sealed class RestoreManager
    {
        /// <summary>
        /// Event fires when restorer failed to recover some item.
        /// </summary>
        public event RestorerItemFailedEventHandler RestoreItemFailed;

        /// <summary>
        /// Event fires when restorer failed to recover directory structure.
        /// </summary>
        public event RestorerItemFailedEventHandler CreateDirectoryFailed;

        public RestoreManager()
        {}

        public void Restore(string restorePath, Session session, RestoreMode mode)
        {
            // Main entry for start recovering.
            RestorerRecursiveProc(restorePath, session, mode, false);
        }

        /// <summary>
        /// Start enumerating restore path recursive and selecting
        /// right restorers to restore objects to MS Exchange.  
        /// </summary>
        /// <param name="restorePath">Folder path that enclose all restore items.</param>
        public void ExRestore(string restorePath, Session session, RestoreMode mode)
        {
            RestorerRecursiveProc(restorePath, session, mode, true);
        }

        /// <summary>
        /// Event handling for CreateDirectoryFailed event.
        /// </summary>
        private void OnCreateDirectoryFailed(RestorerItemFailedEventArgs e)
        {
            if (null != CreateDirectoryFailed)
                CreateDirectoryFailed(this, e); 
        }

        /// <summary>
        /// Event handling for RestoreItemFailed event.
        /// </summary>
        private void OnRestorerItemFailed(RestorerItemFailedEventArgs e)
        {
            if (null != RestoreItemFailed)
                RestoreItemFailed(this, e);
        }

        /// <summary>
        /// Recursive method to enumerating folder path 
        /// and restore objects metadata to MS Exchange.
        /// </summary>
        private void RestorerRecursiveProc(string restorePath, Session session, RestoreMode mode, bool unpack)
        {
            IRestorer restorer;
            RestorerItemFailedEventArgs args; 

            // Each folder's metadata and items are packed in that folder's own archives, so they
            // are unpacked before its metadata is read.
            if (unpack)
            {
                try
                {
                    unpackZip(restorePath);
                }
                catch (RestoreOperationException ex) 
                {    
                    session.RestoreRecoverableError = ex.Message;
                }
            }

            Metadata metadata = GetMetadata(new DirectoryInfo(restorePath));
            
            if (null == metadata)
                return;

            restorer = GetRestorer(metadata);
            
            if (null == restorer) 
                return;

            // Passing metada to restorer and initialize it.
            restorer.Init(restorePath, metadata, session);

            // Check if all metada.parent directories exist in Exchange.
            // If any metada.parents not exist, create it.
            try
            {
                CreateItem(restorer, session);
            }
            catch (RestorerCreateDirectoryException ex)
            {   // If any exceptions occurs during create physical path
                // Fires "CreateDirectoryFailed" event
                args = new RestorerItemFailedEventArgs(metadata.Href, ex);
                OnCreateDirectoryFailed(args);
            }
            // Create other subfolders and restore other objects from them
            restorer.RestoreItemFailed += new RestorerItemFailedEventHandler(restorer_RestoreItemFailed);

            restorer.Restore(mode);

            DirectoryInfo dir = new DirectoryInfo(restorePath);
                            
            foreach (DirectoryInfo childDir in dir.GetDirectories())
                RestorerRecursiveProc(childDir.FullName, session, mode, unpack);
            
        }

        private void restorer_RestoreItemFailed(object sender, RestorerItemFailedEventArgs e)
        {
            OnRestorerItemFailed(e);
        }
        
        // Creates missing store directories in MS Exchange, parents first.
        private void CreateItem(IRestorer restorer, Session session)
        {
            Stack stack = new Stack();

            while (restorer != null)
            {
                if(!restorer.DirectoryExist())
                {
                    stack.Push(restorer);

                    Metadata parentMetadata = restorer.Metadata.Parent;

                    if (null != parentMetadata)
                    {
                        restorer = GetRestorer(parentMetadata);
                        // A parent of a type no restorer handles is left as it is.
                        if (null == restorer) break;
                        restorer.Init(null, parentMetadata, session);
                    }
                    else break;
                }
                else break;
            }

            while(stack.Count > 0)
            {
                restorer = (IRestorer)stack.Pop();
                restorer.CreateDirectory();
            }
        }

        // Abstract factory creates restorers for backuped objects.
        public static IRestorer GetRestorer(Metadata metadata)
        {
            IRestorer restorer = null;

            switch(metadata.ContentType) 
            {// Create restorer for restoring Public Folder.
                case "PublicFolder":
                    restorer = new PublicFolderRestorer();
                    break;
                // Create restorer for restoring MailBox.
                case "MailBox":
                    restorer = new MailBoxRestorer();
                    break;
                // Create restorer for restoring MailBox Folder.
                case "MailBoxFolder"  :
                    restorer = new MailBoxFolderRestorer();
                    break;
                // Create restorer for restoring Address List.
                case "AddressList": 
                    restorer = new AddressListRestorer(); 
                    break;
            }
            return restorer;
        }

        /// <summary>
        /// Read metadata files stored in xml file format.
        /// </summary>
        /// <param name="storePath">Backup file there metadata located.</param>
        /// <returns>Metadata object.</returns>
        public static Metadata GetMetadata(DirectoryInfo storePath)
        {
            // Deserialize metadata file
            Metadata metadata = null;

            FileInfo[] mdFiles = storePath.GetFiles(Configuration.MetaDataFileName + ".rbexag");

            if (mdFiles.Length > 0)
            {
                Stream stream = System.IO.File.OpenRead(mdFiles[0].FullName);

                try 
                {
                    metadata = (Metadata)Metadata.MetadataSerializer.Deserialize(stream);
                } 
                finally 
                {
                    if (stream != null) stream.Dispose();
                }
            }

            return metadata;
        }
        /// <summary>
        /// Read metadata files stored zip file format.
        /// </summary>
        /// <param name="inputStream">Zip stream there metadata located.</param>
        /// <returns>Metadata object.</returns>
        public static Metadata GetMetadataFromZip(Stream inputStream)
        {
            // Deserialize metadata file
            ICSharpCode.SharpZipLib.Zip.ZipInputStream zipStream =
                new ICSharpCode.SharpZipLib.Zip.ZipInputStream(inputStream);
            ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry;
            Metadata metadata = null;

            while ((zipEntry = zipStream.GetNextEntry()) != null)
            {
                if (0 == string.Compare(zipEntry.Name, Configuration.MetaDataFileName, true))
                {
                    MemoryStream ms = new MemoryStream();
                    int bytesRead = 2048;
                    byte[] blockOfBytes = new byte[2048];

                    while (true)
                    {
                        bytesRead = zipStream.Read(blockOfBytes, 0, blockOfBytes.Length);
                        if (bytesRead > 0)
                        {
                            ms.Write(blockOfBytes, 0, bytesRead);
                        }
                        else
                        {
                            break;
                        }
                    }
                    ms.Capacity = Convert.ToInt32(ms.Length);
                    ms.Position = 0;
                    metadata = (Metadata)Metadata.MetadataSerializer.Deserialize(ms);
                    ms.Close();
                    break;
                }
            }
            return metadata;
        }

        private static void FillItemStreamFromZip(Stream inputStream, ADODB.Stream itemStream)
        {
            ICSharpCode.SharpZipLib.Zip.ZipInputStream zipStream =
                new ICSharpCode.SharpZipLib.Zip.ZipInputStream(inputStream);
            ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry;
            

            while ((zipEntry = zipStream.GetNextEntry()) != null)
            {
                if (0 != string.Compare(zipEntry.Name, Configuration.MetaDataFileName, true))
                {
                    if (itemStream.Type == ADODB.StreamTypeEnum.adTypeBinary)
                    {
                        int bytesRead = 2048;
                        byte[] blockOfBytes = new byte[2048];

                        while (true)
                        {
                            bytesRead = zipStream.Read(blockOfBytes, 0, blockOfBytes.Length);
                            if (bytesRead > 0)
                            {
                                if (bytesRead == blockOfBytes.Length)
                                {
                                    itemStream.Write(blockOfBytes);
                                }
                                else
                                {
                                    byte[] readBytes = new byte[bytesRead];
                                    Array.Copy(blockOfBytes, 0, readBytes, 0, bytesRead);
                                    itemStream.Write(readBytes);

                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                    if (itemStream.Type == ADODB.StreamTypeEnum.adTypeText)
                    {
                        int bytesRead = 2048;
                        byte[] blockOfBytes = new byte[2048];
                        MemoryStream ms = new MemoryStream();

                        while (true)
                        {
                            bytesRead = zipStream.Read(blockOfBytes, 0, blockOfBytes.Length);
                            if (bytesRead > 0)
                            {
                                if (bytesRead == blockOfBytes.Length)
                                {
                                    ms.Write(blockOfBytes, 0, blockOfBytes.Length);
                                }
                                else
                                {
                                    byte[] readBytes = new byte[bytesRead];
                                    Array.Copy(blockOfBytes, 0, readBytes, 0, bytesRead);
                                    ms.Write(readBytes, 0, readBytes.Length);

                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        ms.Position = 0;
                        System.IO.StreamReader reader =
                            new StreamReader(ms, System.Text.Encoding.UTF8);
                        string itemText = reader.ReadToEnd();
                        itemStream.WriteText(itemText, ADODB.StreamWriteEnum.adWriteChar);
                    }
                    itemStream.Flush();
                    itemStream.Close();
                    break;
                }
            }
        }
        /// <summary>
        /// Read metada and stream information from MIME/XML file.
        /// </summary>
        /// <param name="inputStream">Source file stream.</param>
        /// <returns>New CDO item.IDataSource.</returns>
        public static CDO.IDataSource RestoreItem(Stream inputStream)
        { 
            if (null == inputStream) throw new ArgumentNullException("inputStream");
    
            CDO.IDataSource data;
            ADODB.Fields itemFields;
            ADODB.Stream itemStream;

            // item and object objects are not used from COM library because of strange behaviour of COM proxies.
            // Using this objects leads to "Object does not match target type" exception. 
            object item = null;

            // Deserialize metadata file
            Metadata metadata = GetMetadataFromZip(inputStream);

            // In case of MIME objects
            // Create and initialize new COM item object.
            item = new CDO.ItemClass();
            itemFields = ((CDO.ItemClass)item).Fields;
            itemStream = ((CDO.IItem)item).GetStream();

            ((CDO.ItemClass)item).ContentClass = metadata.ContentClass;
            itemFields.Append(@"http://schemas.microsoft.com/exchange/outlookmessageclass",
                    ADODB.DataTypeEnum.adVarChar, 255, 0, metadata.MapiClass);

            data = item as CDO.IDataSource;
            if (null != itemStream)
            {

                inputStream.Position = 0;
                FillItemStreamFromZip(inputStream, itemStream);
            }
            inputStream.Close();
            foreach (MetadataProperty metadataProperty in metadata.Properties)
                AppendProperty(itemFields, metadataProperty);

            return data;
        }

        // Explicitly sets property of CDO.Field object.
        private static void AppendProperty(ADODB.Fields itemFields, MetadataProperty property)
        {
            try
            {
                if (property.Value is System.Array)
                    itemFields.Append(property.Name, ADODB.DataTypeEnum.adVarBinary,
                        8, 0, property.Value);
                else
                    itemFields.Append(property.Name, ADODB.DataTypeEnum.adVariant, 
                        8, 0, property.Value);
            
            }
            catch  (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(property.Name + " Is already here." + ex.Message);
            }
            finally 
            {
                itemFields.Update();
            }         

        }

        // method for unpacking zip files from a directory - used in restore
        private static void unpackZip(string strPath)
        {
            string displayError = null;
            string displayUnzipError = null;
            string destFile = null;
            int idx;
            int chunkLength = 32767;
            long remainingBytes = 0;
            Xceed.Zip.ZipArchive zipFile;
            Xceed.FileSystem.DiskFolder destFolder;
            System.IO.Stream inStream = null;
            System.IO.FileStream outStream = null;
            byte[] buffer = new byte[32767];

            string[] zipFiles;
            zipFiles = System.IO.Directory.GetFiles(strPath + "\\", "*.rbexag");
            try
            {
                foreach (string s in zipFiles)
                {
                    if (s.IndexOf(".EML.item.rbexag") >= 0 | s.IndexOf(".metadata.rbexag") >= 0)
                    {
                        // Skip trying to unzip and move on
                    }
                    else
                    {
                        try
                        {
                            zipFile = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(s));
                            destFolder = new Xceed.FileSystem.DiskFolder(strPath);
                            try
                            {
                                zipFile.CopyFilesTo(destFolder, true, true);
                            }
                            catch (Exception se)
                            {
                                if (se.Message == "The filename is invalid.\r\nParameter name: filename")
                                {
                                    try
                                    {
                                        //If the unzip has an invalid Char (->1E) in the file name then this unzip works...
                                        foreach (Xceed.FileSystem.AbstractFile zFile in zipFile.GetFiles(true, new string[] { "*" }))
                                            try
                                            {
                                                // Prepare the streams;
                                                inStream = zFile.OpenRead();
                                                // replace invalid chars in Outlook message subjects with nothing
                                                destFile = zFile.Name;
                                                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                                                {
                                                    destFile = destFile.Replace(c.ToString(), "");
                                                }
                                                outStream = new System.IO.FileStream(System.IO.Path.Combine(strPath, destFile), System.IO.FileMode.Create);

                                                idx = 0;
                                                chunkLength = buffer.Length;
                                                remainingBytes = zFile.Size;
                                                while (remainingBytes > idx)
                                                {
                                                    if (idx + chunkLength > remainingBytes) // reduce chunkLength to fit
                                                    {
                                                        chunkLength = (int)(remainingBytes - idx);
                                                    }
                                                    // A read may return fewer bytes than asked for.
                                                    int bytesRead = inStream.Read(buffer, 0, chunkLength);
                                                    if (bytesRead == 0) throw new EndOfStreamException(zFile.Name);
                                                    outStream.Write(buffer, 0, bytesRead);
                                                    idx += bytesRead;
                                                }
                                                // Close the streams;
                                                inStream.Close();
                                                outStream.Close();
                                            }
                                            catch (Exception)
                                            {
                                                // The archive is kept and reported, not deleted.
                                                if (inStream != null) inStream.Close();
                                                if (outStream != null) outStream.Close();
                                                throw;
                                            }
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception("Unzip stream method failed, error: " + ex.Message);
                                    }

                                }
                                // Any other failure keeps the archive and is reported below.
                                else throw;

                            }
                            try
                            {
                                System.IO.File.Delete(s);
                            }
                            catch (Exception sb)
                            {
                            }
                        }
                        catch (Exception ue)
                        {
                            displayError = "Failed to Unzip File(s) " + ue.Message;
                            displayUnzipError = displayUnzipError + s + ", ";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new RestoreOperationException("Failed to Unzip File", strPath);
            }
            if (displayError != null)
            {// if we had an error report the files that could not be unzipped
                throw new RestoreOperationException("Failed to Unzip File(s)", displayUnzipError);
            }
        }


        private static void unpackZip(string strPath, Session sess)
        {
            string[] zipFiles;
            zipFiles = System.IO.Directory.GetFiles(strPath + "\\", "*.rbexag");
            try
            {
                foreach (string s in zipFiles)
                {
                    if (s.IndexOf(".EML.item.rbexag") >= 0 | s.IndexOf(".metadata.rbexag") >= 0)
                    {
                        // Skip trying to unzip and move on
                    }
                    else
                    {
                        try
                        {
                            Xceed.Zip.ZipArchive zipFile = new Xceed.Zip.ZipArchive(new Xceed.FileSystem.DiskFile(s));
                            zipFile.CopyFilesTo(new Xceed.FileSystem.DiskFolder(strPath), true, true);
                            System.IO.File.Delete(s);
                        }
                        catch (Exception se)
                        {
                            throw new RestoreOperationException("Failed to Unzip File", s);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sess.RestoreErrorMessage = "Failed to Unzip File, Error: " + ex.InnerException + " File:" + strPath;
            }
        }
    }
}
