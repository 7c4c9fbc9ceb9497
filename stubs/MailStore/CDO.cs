// Stand-in for CDO for Exchange (CDOEX): Item, Folder, Person and their IDataSource, over the
// on-disk mail store of the ADODB stand-in.
using System;
using System.IO;
using System.Runtime.InteropServices;
using ADODB;
using MailStore;

namespace CDO
{
	public interface IDataSource
	{
		string SourceURL { get; }
		object ActiveConnection { get; }
		void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password);
		void SaveTo(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password);
	}

	public interface IItem
	{
		IDataSource DataSource { get; }
		ADODB.Fields Fields { get; }
		bool IsCollection { get; }
		string DisplayName { get; }
		string ParentURL { get; }
		string ContentClass { get; set; }
		ADODB.Stream GetStream();
	}

	[ComImport, Guid("CD000001-8B95-11D1-82DB-00C04FB1625D"), CoClass(typeof(ItemClass))]
	public interface Item : IItem
	{
	}

	public interface IFolder : IDataSource
	{
		IDataSource DataSource { get; }
		ADODB.Fields Fields { get; }
		string DisplayName { get; }
	}

	[ComImport, Guid("CD000002-8B95-11D1-82DB-00C04FB1625D"), CoClass(typeof(FolderClass))]
	public interface Folder : IFolder
	{
	}

	// An item or folder of the store, or a new item that SaveTo writes to the store.
	public class ItemClass : Item, IDataSource
	{
		Location location;
		object connection;
		FieldList fields = NewFields();
		StreamClass stream;

		public IDataSource DataSource
		{
			get { return this; }
		}

		public ADODB.Fields Fields
		{
			get { return fields; }
		}

		public bool IsCollection
		{
			get { return location != null && location.IsFolder; }
		}

		public string DisplayName
		{
			get { return location != null ? location.Name : Convert.ToString(fields.Get("DAV:displayname")); }
		}

		public string ParentURL
		{
			get { return location != null ? Store.ParentUrl(location.Url) : ""; }
		}

		public string ContentClass
		{
			get { return Convert.ToString(fields.Get("DAV:contentclass")); }
			set { fields.Set("DAV:contentclass", value); }
		}

		public ADODB.Stream GetStream()
		{
			if (location == null)
			{
				if (stream == null)
					stream = new StreamClass();
				return stream;
			}
			if (location.IsFolder)
				throw Store.Error("A folder has no stream: " + location.Url, Store.IllegalOperation);
			return new StreamClass(File.ReadAllBytes(location.Path));
		}

		public string SourceURL
		{
			get { return location != null ? location.Url : ""; }
		}

		public object ActiveConnection
		{
			get
			{
				if (connection == null && location != null)
				{
					ADODB.ConnectionClass c = new ADODB.ConnectionClass();
					c.Provider = "ExoleDb.DataSource";
					c.Open(location.Url, null, null, 0);
					connection = c;
				}
				return connection;
			}
		}

		/// <summary>
		/// Mode, CreateOptions, Options, UserName and Password are ignored here, and
		/// ActiveConnection is only stored.
		/// </summary>
		public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Location l = Store.LocateExisting(SourceURL);
			fields = Store.OpenFields(l);
			fields.SchemaOnly = true;
			location = l;
			connection = ActiveConnection;
			stream = null;
		}

		/// <summary>
		/// Mode, Options, UserName and Password are ignored, and adCreateOverwrite is the only flag
		/// of CreateOptions that this stub reads.
		/// </summary>
		public void SaveTo(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Location l = Store.Locate(SourceURL);
			Store.CheckParent(l);
			if (Directory.Exists(l.Path) || (File.Exists(l.Path) && (CreateOptions & ADODB.RecordCreateOptionsEnum.adCreateOverwrite) == 0))
				throw Store.Error("The object " + l.Url + " already exists", Store.AlreadyExists);
			byte[] content = stream != null ? stream.Bytes : location != null ? File.ReadAllBytes(location.Path) : new byte[0];
			File.WriteAllBytes(l.Path, content);
			Store.WriteFields(l, fields);
			Open(SourceURL, ActiveConnection, Mode, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, Options, UserName, Password);
		}

		internal static FieldList NewFields()
		{
			FieldList f = new FieldList();
			f.Extendable = true;
			return f;
		}
	}

	// A folder of the store, or a new folder that SaveTo creates.
	public class FolderClass : Folder
	{
		Location location;
		object connection;
		FieldList fields = ItemClass.NewFields();

		public IDataSource DataSource
		{
			get { return this; }
		}

		public ADODB.Fields Fields
		{
			get { return fields; }
		}

		public string DisplayName
		{
			get { return Convert.ToString(fields.Get("DAV:displayname")); }
		}

		public string SourceURL
		{
			get { return location != null ? location.Url : ""; }
		}

		public object ActiveConnection
		{
			get { return connection; }
		}

		/// <summary>
		/// Mode, CreateOptions, Options, UserName and Password are ignored here, and
		/// ActiveConnection is only stored.
		/// </summary>
		public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Location l = Store.Locate(SourceURL);
			if (!l.IsFolder)
				throw Store.Error("The folder " + l.Url + " was not found", Store.NotFound);
			fields = Store.OpenFields(l);
			location = l;
			connection = ActiveConnection;
		}

		/// <summary>
		/// Mode, Options, UserName and Password are ignored, and adCreateOverwrite is the only flag
		/// of CreateOptions that is read.
		/// </summary>
		public void SaveTo(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			Location l = Store.Locate(SourceURL);
			Store.CheckParent(l);
			if (File.Exists(l.Path) || (Directory.Exists(l.Path) && (CreateOptions & ADODB.RecordCreateOptionsEnum.adCreateOverwrite) == 0))
				throw Store.Error("The object " + l.Url + " already exists", Store.AlreadyExists);
			Directory.CreateDirectory(l.Path);
			Store.WriteFields(l, fields);
			Open(SourceURL, ActiveConnection, Mode, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, Options, UserName, Password);
		}
	}

	// A mailbox user opened by "MAILTO:alias@domain": the mailbox folder <domain>/MBX/<alias> of the store.
	public class PersonClass : IDataSource
	{
		string url;
		string mailbox;
		object connection;

		public object BaseFolder
		{
			get { return mailbox; }
		}

		public object RootFolder
		{
			get { return mailbox; }
		}

		public string SourceURL
		{
			get { return url; }
		}

		public object ActiveConnection
		{
			get { return connection; }
		}

		public void Open(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			string address = SourceURL.StartsWith("MAILTO:", StringComparison.OrdinalIgnoreCase) ? SourceURL.Substring(7) : SourceURL;
			int at = address.IndexOf('@');
			if (at <= 0)
				throw Store.Error("Not a mail address: " + SourceURL, Store.BadUrl);
			Location domain = Store.Locate("file://./backofficestorage/" + Uri.EscapeDataString(address.Substring(at + 1)));
			Location box = Store.Locate(domain.Url + "/MBX/" + Uri.EscapeDataString(address.Substring(0, at)));
			if (!box.IsFolder)
				throw Store.Error("No mailbox for " + address, Store.NotFound);
			mailbox = "file://./backofficestorage/" + domain.Name + "/MBX/" + box.Name + "/";
			url = SourceURL;
			connection = ActiveConnection;
		}

		public void SaveTo(string SourceURL, object ActiveConnection, ADODB.ConnectModeEnum Mode, ADODB.RecordCreateOptionsEnum CreateOptions, ADODB.RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			throw Store.Error("This store keeps no person objects", Store.IllegalOperation);
		}
	}
}
