// Stand-in for ADODB (ActiveX Data Objects) as the ExOLEDB provider ("ExoleDb.DataSource") and the
// Jet provider serve it: the mail store is a folder tree on disk, the Jet catalog is SQLite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;
using MailStore;

namespace ADODB
{
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1 }
	public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenForwardOnly = 0 }
	public enum LockTypeEnum { adLockUnspecified = -1, adLockReadOnly = 1 }
	public enum ConnectModeEnum { adModeUnknown = 0, adModeRead = 1, adModeWrite = 2, adModeReadWrite = 3 }
	public enum RecordCreateOptionsEnum { adFailIfNotExists = -1, adCreateNonCollection = 0, adCreateCollection = 0x2000, adOpenIfExists = 0x2000000, adCreateOverwrite = 0x4000000, adOpenRecordUnspecified = -1 }
	public enum RecordOpenOptionsEnum { adOpenRecordUnspecified = -1, adOpenSource = 0x800000 }
	public enum AffectEnum { adAffectCurrent = 1 }
	public enum DataTypeEnum { adVariant = 12, adVarChar = 200, adVarBinary = 204 }
	public enum FieldAttributeEnum { adFldUnspecified = -1 }
	public enum StreamTypeEnum { adTypeBinary = 1, adTypeText = 2 }
	public enum StreamWriteEnum { adWriteChar = 0, adWriteLine = 1 }

	[ComImport, Guid("00001550-0000-0010-8000-00AA006D2EA4"), CoClass(typeof(ConnectionClass))]
	public interface Connection
	{
		string Provider { get; set; }
		int State { get; }
		void Open(string ConnectionString, string UserID, string Password, int Options);
		void Close();
	}

	[ComImport, Guid("0000154F-0000-0010-8000-00AA006D2EA4"), CoClass(typeof(RecordsetClass))]
	public interface Recordset
	{
		int State { get; }
		bool EOF { get; }
		Fields Fields { get; }
		void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options);
		void MoveFirst();
		void MoveNext();
		void Delete(AffectEnum AffectRecords);
		void Close();
	}

	[ComImport, Guid("00001562-0000-0010-8000-00AA006D2EA4"), CoClass(typeof(RecordClass))]
	public interface Record
	{
		ObjectStateEnum State { get; }
		Fields Fields { get; }
		void Open(object Source, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password);
		void DeleteRecord(string Source, bool Async);
		void Close();
	}

	[ComImport, Guid("00001565-0000-0010-8000-00AA006D2EA4"), CoClass(typeof(StreamClass))]
	public interface Stream
	{
		int Size { get; }
		StreamTypeEnum Type { get; set; }
		object Read(int NumBytes);
		void Write(object Buffer);
		void WriteText(string Data, StreamWriteEnum Options);
		void Flush();
		void Close();
	}

	public interface Fields : IEnumerable
	{
		int Count { get; }
		Field this[object Index] { get; }
		void Append(string Name, DataTypeEnum Type, int DefinedSize, FieldAttributeEnum Attrib, object FieldValue);
		void Update();
	}

	public interface Field
	{
		string Name { get; }
		object Value { get; set; }
	}

	// An open connection is either a store connection (Provider "ExoleDb.DataSource" or a store URL)
	// or a Jet connection string, whose Data Source file is opened as SQLite.
	public class ConnectionClass : Connection
	{
		string provider = "";
		int state;
		internal string Url;
		internal SqliteConnection Sqlite;

		public string Provider
		{
			get { return provider; }
			set { provider = value; }
		}

		public int State
		{
			get { return state; }
		}

		/// <summary>
		/// UserID, Password and Options are ignored here, while ADO passes them to the provider.
		/// </summary>
		public void Open(string ConnectionString, string UserID, string Password, int Options)
		{
			if (state != 0)
				throw Store.Error("Operation is not allowed when the object is open", Store.ObjectOpen);
			string p = provider;
			string dataSource = null;
			bool url = ConnectionString != null && ConnectionString.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
			if (!url && ConnectionString != null)
			{
				foreach (string part in ConnectionString.Split(';'))
				{
					int eq = part.IndexOf('=');
					if (eq < 0)
						continue;
					string key = part.Substring(0, eq).Trim();
					if (string.Compare(key, "Provider", true) == 0)
						p = part.Substring(eq + 1).Trim();
					else if (string.Compare(key, "Data Source", true) == 0)
						dataSource = part.Substring(eq + 1).Trim();
				}
			}
			if (p.StartsWith("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase))
			{
				SqliteConnection c = new SqliteConnection("Data Source=" + Store.LocalPath(dataSource ?? "") + ";FailIfMissing=True");
				try
				{
					c.Open();
				}
				catch (SqliteException e)
				{
					throw Store.Error("Could not find file '" + dataSource + "': " + e.Message, Store.NotFound);
				}
				Sqlite = c;
				provider = p;
			}
			else if (url || string.Compare(p, "ExoleDb.DataSource", true) == 0)
			{
				Store.CheckStore(ConnectionString);
				Url = ConnectionString;
			}
			else
				throw Store.Error("Provider cannot be found: " + p, Store.NoProvider);
			state = 1;
		}

		public void Close()
		{
			if (state == 0)
				throw Store.Error("Operation is not allowed when the object is closed", Store.ObjectClosed);
			if (Sqlite != null)
				Sqlite.Close();
			Sqlite = null;
			Url = null;
			state = 0;
		}
	}

	public class RecordsetClass : Recordset
	{
		bool open;
		string[] names;
		List<Row> rows;
		int pos;

		public int State
		{
			get { return open ? 1 : 0; }
		}

		public bool EOF
		{
			get
			{
				CheckOpen();
				return pos >= rows.Count;
			}
		}

		public Fields Fields
		{
			get
			{
				CheckOpen();
				FieldList f = new FieldList();
				f.NoRecord = pos >= rows.Count;
				for (int i = 0; i < names.Length; i++)
					f.Items.Add(new FieldItem(f, names[i], f.NoRecord ? null : rows[pos].Values[i]));
				return f;
			}
		}

		/// <summary>
		/// CursorType, LockType and Options are ignored and all rows are read at once, so a
		/// read-only lock does not stop Delete here, unlike in ADO.
		/// </summary>
		public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType, LockTypeEnum LockType, int Options)
		{
			if (open)
				throw Store.Error("Operation is not allowed when the object is open", Store.ObjectOpen);
			ConnectionClass c = ActiveConnection as ConnectionClass;
			if (c == null || c.State == 0)
				throw Store.Error("Operation is not allowed when the object is closed", Store.ObjectClosed);
			string sql = (string)Source;
			rows = new List<Row>();
			if (c.Sqlite != null)
			{
				try
				{
					using (SqliteCommand cmd = new SqliteCommand(sql, c.Sqlite))
					using (SqliteDataReader r = cmd.ExecuteReader())
					{
						names = new string[r.FieldCount];
						for (int i = 0; i < names.Length; i++)
							names[i] = r.GetName(i);
						while (r.Read())
						{
							Row row = new Row();
							row.Values = new object[names.Length];
							r.GetValues(row.Values);
							rows.Add(row);
						}
					}
				}
				catch (SqliteException e)
				{
					throw Store.Error(e.Message, Store.SyntaxError);
				}
			}
			else
			{
				Query q = Query.Parse(sql);
				rows = q.Run();
				names = q.Names.ToArray();
			}
			pos = 0;
			open = true;
		}

		public void MoveFirst()
		{
			CheckOpen();
			pos = 0;
		}

		public void MoveNext()
		{
			if (EOF)
				throw Store.Error("Either BOF or EOF is True, or the current record has been deleted", Store.NoCurrentRecord);
			pos++;
		}

		public void Delete(AffectEnum AffectRecords)
		{
			if (EOF)
				throw Store.Error("Either BOF or EOF is True, or the current record has been deleted", Store.NoCurrentRecord);
			if (rows[pos].Location == null)
				throw Store.Error("The provider does not support deleting rows", Store.IllegalOperation);
			Store.Delete(rows[pos].Location);
		}

		public void Close()
		{
			CheckOpen();
			open = false;
			rows = null;
			names = null;
		}

		void CheckOpen()
		{
			if (!open)
				throw Store.Error("Operation is not allowed when the object is closed", Store.ObjectClosed);
		}
	}

	// A folder or item of the store opened as a record; adCreateCollection creates the folder if it
	// is missing, otherwise the object must exist.
	public class RecordClass : Record
	{
		Location location;
		FieldList fields;

		public ObjectStateEnum State
		{
			get { return location == null ? ObjectStateEnum.adStateClosed : ObjectStateEnum.adStateOpen; }
		}

		public Fields Fields
		{
			get
			{
				CheckOpen();
				return fields;
			}
		}

		/// <summary>
		/// ActiveConnection, Mode, Options, UserName and Password are ignored here, and Source is
		/// resolved by the store alone, whereas ADO uses them to open the record.
		/// </summary>
		public void Open(object Source, object ActiveConnection, ConnectModeEnum Mode, RecordCreateOptionsEnum CreateOptions, RecordOpenOptionsEnum Options, string UserName, string Password)
		{
			if (location != null)
				throw Store.Error("Operation is not allowed when the object is open", Store.ObjectOpen);
			Location l = Store.Locate((string)Source);
			if (CreateOptions != RecordCreateOptionsEnum.adFailIfNotExists && (CreateOptions & RecordCreateOptionsEnum.adCreateCollection) != 0 && !l.Exists)
			{
				Store.CheckParent(l);
				Directory.CreateDirectory(l.Path);
			}
			if (!l.Exists)
				throw Store.Error("The object " + l.Url + " was not found", Store.NotFound);
			fields = Store.OpenFields(l);
			location = l;
		}

		public void DeleteRecord(string Source, bool Async)
		{
			CheckOpen();
			if (string.IsNullOrEmpty(Source))
			{
				Store.Delete(location);
				location = null;
			}
			else
				Store.Delete(Store.Locate(Source));
		}

		public void Close()
		{
			CheckOpen();
			location = null;
			fields = null;
		}

		void CheckOpen()
		{
			if (location == null)
				throw Store.Error("Operation is not allowed when the object is closed", Store.ObjectClosed);
		}
	}

	// The bytes of an item: read from the store, or written for a new item (kept after Close).
	public class StreamClass : Stream
	{
		MemoryStream bytes = new MemoryStream();
		StreamTypeEnum type = StreamTypeEnum.adTypeBinary;

		public StreamClass()
		{
		}

		internal StreamClass(byte[] content)
		{
			bytes.Write(content, 0, content.Length);
			bytes.Position = 0;
		}

		internal byte[] Bytes
		{
			get { return bytes.ToArray(); }
		}

		public int Size
		{
			get { return (int)bytes.Length; }
		}

		public StreamTypeEnum Type
		{
			get { return type; }
			// The type is only stored: Read and Write ignore it and WriteText always writes UTF-8,
			// while ADO allows Read and Write only on a binary stream and encodes text by the
			// stream's Charset, Unicode by default.
			set { type = value; }
		}

		public object Read(int NumBytes)
		{
			long left = bytes.Length - bytes.Position;
			byte[] b = new byte[NumBytes < 0 || NumBytes > left ? left : NumBytes];
			bytes.Read(b, 0, b.Length);
			return b;
		}

		public void Write(object Buffer)
		{
			byte[] b = (byte[])Buffer;
			bytes.Write(b, 0, b.Length);
		}

		public void WriteText(string Data, StreamWriteEnum Options)
		{
			byte[] b = Encoding.UTF8.GetBytes(Options == StreamWriteEnum.adWriteLine ? Data + "\r\n" : Data);
			bytes.Write(b, 0, b.Length);
		}

		public void Flush()
		{
			bytes.Flush();
		}

		/// <summary>
		/// Close does nothing here, so the bytes stay readable and writable afterwards, while in
		/// ADO a closed stream can no longer be read or written.
		/// </summary>
		public void Close()
		{
		}
	}

	internal class FieldList : Fields
	{
		internal List<FieldItem> Items = new List<FieldItem>();
		internal bool Extendable;
		internal bool NoRecord;
		internal Action OnUpdate;
		// An opened item lists the properties of its schema; MAPI properties
		// (http://schemas.microsoft.com/mapi/...) are reached by their names only.
		internal bool SchemaOnly;

		public int Count
		{
			get { return Items.Count; }
		}

		public Field this[object Index]
		{
			get
			{
				if (!(Index is string))
				{
					int i = Convert.ToInt32(Index);
					if (i < 0 || i >= Items.Count)
						throw Store.Error("Item cannot be found in the collection corresponding to the requested name or ordinal", Store.NotInCollection);
					return Items[i];
				}
				FieldItem f = Find((string)Index);
				if (f == null)
				{
					if (!Extendable)
						throw Store.Error("Item cannot be found in the collection corresponding to the requested name or ordinal", Store.NotInCollection);
					f = new FieldItem(this, (string)Index, null);
					Items.Add(f);
				}
				return f;
			}
		}

		public void Append(string Name, DataTypeEnum Type, int DefinedSize, FieldAttributeEnum Attrib, object FieldValue)
		{
			if (Find(Name) != null)
				throw Store.Error("Object is already in collection. Cannot append: " + Name, Store.IllegalOperation);
			Items.Add(new FieldItem(this, Name, FieldValue));
		}

		public void Update()
		{
			if (OnUpdate != null)
				OnUpdate();
		}

		public IEnumerator GetEnumerator()
		{
			return Items.FindAll(f => !SchemaOnly || !f.Name.StartsWith("http://schemas.microsoft.com/mapi/")).GetEnumerator();
		}

		internal FieldItem Find(string name)
		{
			foreach (FieldItem f in Items)
			{
				if (string.Compare(f.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
					return f;
			}
			return null;
		}

		internal object Get(string name)
		{
			FieldItem f = Find(name);
			return f == null ? DBNull.Value : f.Value;
		}

		internal void Set(string name, object value)
		{
			FieldItem f = Find(name);
			if (f == null)
				Items.Add(new FieldItem(this, name, value));
			else
				f.Value = value;
		}
	}

	internal class FieldItem : Field
	{
		FieldList owner;
		string name;
		object value;

		internal FieldItem(FieldList owner, string name, object value)
		{
			this.owner = owner;
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public object Value
		{
			get
			{
				if (owner.NoRecord)
					throw Store.Error("Either BOF or EOF is True, or the current record has been deleted", Store.NoCurrentRecord);
				return value ?? DBNull.Value;
			}
			set { this.value = value; }
		}
	}
}
