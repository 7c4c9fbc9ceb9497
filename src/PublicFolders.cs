/*
 * Lists and looks up public folders below a store path. The indexer opens one path through the
 * session's public folder connection and returns a PublicFolder only for a collection. Enumeration
 * runs an ExOLEDB query for items with DAV:isfolder true and wraps each one as a PublicFolder with
 * this collection's parent.
 */
namespace ExchangeBackup
{
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;
	using ADODB;
	using CDO;

	public class PublicFolders : IDirectories
	{
		private ArrayList	_items;
		private string		_path;
		private Session		_session;
		private IDirectory	_parent;

		public PublicFolders(string path,Session session,IDirectory parent)
		{
			_path=path;_session=session;_parent=parent;
		}

		public int Count
		{
			get { return 0; }
		}

		public IDirectory this[string path]
		{
			get 
			{
				// The relative path is appended to _path with no separator added, then a trailing
				// slash: with _path "x/" and path "sub", npath is "x/sub/".
				string npath=_path+path;
				if(!npath.EndsWith("/"))
					npath+="/";
				
				CDO.IItem cdoitem=new CDO.ItemClass();
				CDO.IDataSource ds=(CDO.IDataSource)cdoitem;
				try
				{
					// adFailIfNotExists makes a missing path throw. The finally releases the COM
					// item on the return path and on the throw path.
					ds.Open(npath,_session.PublicFolderConnection,ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,null,null);
					if(cdoitem.IsCollection)
					{
						return new PublicFolder(npath,_session,_parent);
					}
					else
					{
						throw new InvalidCastException(npath + " is not a folder");
					}
				}
				finally
				{
					if (Marshal.IsComObject(cdoitem)) Marshal.ReleaseComObject(cdoitem);
				}
			}
		}

		public IDirectory Parent 
		{ 
			get { return _parent; } 
		} 

		public IEnumerator GetEnumerator()
		{
			FillFolders();
			return _items.GetEnumerator();
		}

		private void FillFolders()
		{
			// The connection is opened on the path without its trailing slash, while the query's
			// FROM uses _path as given.
			string npath=_path;
			if(npath.EndsWith("/"))
				npath=npath.Substring(0,npath.Length-1);

			ADODB.Connection con=new ADODB.Connection();
			ADODB.Recordset rs=new ADODB.Recordset();
			_items=new ArrayList();

			try
			{
				con.Provider="ExoleDb.DataSource";
				con.Open(npath,_session.User,_session.Password,0);

				string sql="";
				sql+=" SELECT \"DAV:href\"";
				sql+=" FROM \""+_path+"\"";
				sql+=" WHERE \"DAV:isfolder\" = true";

				rs.Open(sql,con,ADODB.CursorTypeEnum.adOpenForwardOnly,LockTypeEnum.adLockUnspecified,0);
				// An empty result leaves _items empty without reading any rows.
				if(!rs.EOF)
				{
					rs.MoveFirst();
					while(!rs.EOF)
					{
						// Each href gets "/" appended, matching the slash-terminated paths that
						// the indexer builds.
						PublicFolder f=new PublicFolder(rs.Fields[0].Value.ToString()+"/",_session,_parent);
						_items.Add(f);
						rs.MoveNext();
					}
				}
			}
			catch(Exception e)
			{
				// Any error empties the list and is passed on, so a failed listing is not taken
				// for a folder without subfolders.
				_items.Clear();
				throw;
			}
			finally
			{
				// The connection or recordset may fail before opening, so each is closed only when
				// its state is open; both are then released as COM objects.
				if(System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen)==con.State)
				{
					con.Close();
				}
				if(System.Convert.ToInt32(ADODB.ObjectStateEnum.adStateOpen)==rs.State)
				{
					rs.Close();
				}
				if (Marshal.IsComObject(con)) Marshal.ReleaseComObject(con);
				if (Marshal.IsComObject(rs)) Marshal.ReleaseComObject(rs);
			}
		}
	}
}
