// Stand-in internals for the mail store behind ADODB's ExOLEDB provider and CDO for Exchange: store
// URLs mapped to a folder tree on disk, and the plain property files kept beside folders and items.
//
// Setting: the environment variable EXCHANGE_STORE names the folder that stands for
// file://./backofficestorage/ (file://backofficestorage/ is taken the same way); it is read at each use.
// Each URL segment after it names the directory or file of that name below the folder, matched without
// regard to case (the segment as given when nothing matches); empty segments are ignored and
// %-escapes decoded. A folder is a directory, an item a file holding its stream (MIME for messages).
//
// Property file: the properties of the folder or item named N are kept beside it in ".N.props"
// (names starting with "." are never listed as children). UTF-8 text, one property a line:
// name TAB type TAB value, with type one of string, bool, byte, short, int, long, float, double,
// decimal, datetime (round-trip "o" form), guid, bytes (base64); a multi-valued property has the type
// followed by "[]" and one TAB-separated value per element (none for an empty list), or object[] with
// each element written type:value. In strings \ TAB CR LF are written \\ \t \r \n. Empty lines and
// lines starting with # are skipped. What the file lacks reads as a default: a folder is
// DAV:contentclass urn:content-classes:mailfolder, outlookfolderclass IPF.Note, DAV:ishidden false;
// an item is urn:content-classes:message, outlookmessageclass IPM.Note, DAV:ishidden false,
// urn:schemas:httpmail:datereceived the file's write time (UTC). DAV:href (the URL), DAV:displayname
// (the name) and DAV:isfolder are computed, never stored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ADODB;

namespace MailStore
{
	internal class Location
	{
		public string Url;
		public string Path;
		public string Name;

		public bool IsFolder
		{
			get { return Directory.Exists(Path); }
		}

		public bool Exists
		{
			get { return Directory.Exists(Path) || File.Exists(Path); }
		}
	}

	internal class Row
	{
		public object[] Values;
		public Location Location;
	}

	internal static class Store
	{
		public const string FolderClassName = "http://schemas.microsoft.com/exchange/outlookfolderclass";
		public const string MessageClassName = "http://schemas.microsoft.com/exchange/outlookmessageclass";
		public const string DateReceivedName = "urn:schemas:httpmail:datereceived";

		public const uint NotFound = 0x80070002;
		public const uint AlreadyExists = 0x80070050;
		public const uint BadUrl = 0x800401E4;
		public const uint SyntaxError = 0x80040E14;
		public const uint NotInCollection = 0x800A0CC1;
		public const uint NoCurrentRecord = 0x800A0BCD;
		public const uint ObjectClosed = 0x800A0E78;
		public const uint ObjectOpen = 0x800A0E79;
		public const uint NoProvider = 0x800A0E7A;
		public const uint IllegalOperation = 0x800A0C93;

		public static COMException Error(string message, uint hresult)
		{
			return new COMException(message, unchecked((int)hresult));
		}

		static string Root()
		{
			string root = Environment.GetEnvironmentVariable("EXCHANGE_STORE");
			if (string.IsNullOrEmpty(root))
				throw Error("The mail store is not available: EXCHANGE_STORE is not set", NotFound);
			return root;
		}

		// The URL segments below backofficestorage, decoded, without empty ones.
		static List<string> Segments(string url)
		{
			if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
				throw Error("Not a store URL: " + url, BadUrl);
			List<string> segments = new List<string>();
			foreach (string s in url.Substring(5).Split('/'))
			{
				if (s != "")
					segments.Add(Uri.UnescapeDataString(s));
			}
			if (segments.Count > 0 && segments[0] == ".")
				segments.RemoveAt(0);
			if (segments.Count == 0 || string.Compare(segments[0], "backofficestorage", true) != 0)
				throw Error("Not a store URL: " + url, BadUrl);
			segments.RemoveAt(0);
			return segments;
		}

		// The entry of dir named name, found exactly or else without regard to case; name itself if none.
		public static string Match(string dir, string name)
		{
			if (!Directory.Exists(dir))
				return name;
			string[] entries = Directory.GetFileSystemEntries(dir);
			foreach (string e in entries)
			{
				if (System.IO.Path.GetFileName(e) == name)
					return name;
			}
			foreach (string e in entries)
			{
				string n = System.IO.Path.GetFileName(e);
				if (string.Compare(n, name, StringComparison.OrdinalIgnoreCase) == 0)
					return n;
			}
			return name;
		}

		public static Location Locate(string url)
		{
			string path = Root();
			string name = "backofficestorage";
			foreach (string s in Segments(url))
			{
				name = Match(path, s);
				path = System.IO.Path.Combine(path, name);
			}
			Location l = new Location();
			l.Url = url.TrimEnd('/');
			l.Path = path;
			l.Name = name;
			return l;
		}

		public static Location LocateExisting(string url)
		{
			Location l = Locate(url);
			if (!l.Exists)
				throw Error("The object " + url + " was not found", NotFound);
			return l;
		}

		// The store that holds url: a mailbox (<domain>/MBX/<alias>), a public store
		// (<domain>/public folders), or else the URL itself. It must exist.
		public static void CheckStore(string url)
		{
			List<string> segments = Segments(url);
			int count = segments.Count;
			if (count >= 2 && string.Compare(segments[1], "MBX", true) == 0)
				count = Math.Min(count, 3);
			else if (count >= 2 && string.Compare(segments[1], "public folders", true) == 0)
				count = 2;
			string path = Root();
			for (int i = 0; i < count; i++)
				path = System.IO.Path.Combine(path, Match(path, segments[i]));
			if (!Directory.Exists(path))
				throw Error("The store of " + url + " was not found", NotFound);
		}

		// The parent folder of a new object at l must exist.
		public static void CheckParent(Location l)
		{
			if (!Directory.Exists(System.IO.Path.GetDirectoryName(l.Path)))
				throw Error("The parent folder of " + l.Url + " was not found", NotFound);
		}

		public static string ParentUrl(string url)
		{
			string u = url.TrimEnd('/');
			int i = u.LastIndexOf('/');
			return i < 0 ? "" : u.Substring(0, i).TrimEnd('/');
		}

		public static List<Location> Children(Location folder)
		{
			List<Location> children = new List<Location>();
			string[] entries = Directory.GetFileSystemEntries(folder.Path);
			Array.Sort(entries, StringComparer.Ordinal);
			foreach (string e in entries)
			{
				string n = System.IO.Path.GetFileName(e);
				if (n.StartsWith("."))
					continue;
				Location c = new Location();
				c.Url = folder.Url + "/" + n;
				c.Path = e;
				c.Name = n;
				children.Add(c);
			}
			return children;
		}

		// A local file path as given, with '\' taken as '/' and each part matched without regard to case.
		public static string LocalPath(string path)
		{
			if (System.IO.Path.DirectorySeparatorChar != '/')
				return path;
			string[] parts = path.Replace('\\', '/').Split('/');
			string result = parts[0] == "" ? "/" : parts[0];
			for (int i = 1; i < parts.Length; i++)
			{
				if (parts[i] != "")
					result = System.IO.Path.Combine(result, Match(result, parts[i]));
			}
			return result;
		}

		static string PropsPath(string path)
		{
			return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "." + System.IO.Path.GetFileName(path) + ".props");
		}

		public static bool IsComputed(string name)
		{
			return name == "DAV:href" || name == "DAV:displayname" || name == "DAV:isfolder";
		}

		public static FieldList ReadFields(Location l)
		{
			FieldList f = new FieldList();
			bool folder = l.IsFolder;
			f.Set("DAV:href", l.Url);
			f.Set("DAV:displayname", l.Name);
			f.Set("DAV:isfolder", folder);
			f.Set("DAV:ishidden", false);
			if (folder)
			{
				f.Set("DAV:contentclass", "urn:content-classes:mailfolder");
				f.Set(FolderClassName, "IPF.Note");
			}
			else
			{
				f.Set("DAV:contentclass", "urn:content-classes:message");
				f.Set(MessageClassName, "IPM.Note");
				f.Set(DateReceivedName, File.GetLastWriteTimeUtc(l.Path));
			}
			string props = PropsPath(l.Path);
			if (File.Exists(props))
			{
				foreach (string line in File.ReadAllLines(props, Encoding.UTF8))
				{
					if (line == "" || line.StartsWith("#"))
						continue;
					string[] cols = line.Split('\t');
					if (!IsComputed(cols[0]))
						f.Set(cols[0], Decode(cols));
				}
			}
			return f;
		}

		// The properties of an opened folder or item: names may be added, and Update writes them back.
		public static FieldList OpenFields(Location l)
		{
			FieldList f = ReadFields(l);
			f.Extendable = true;
			f.OnUpdate = delegate { WriteFields(l, f); };
			return f;
		}

		public static void WriteFields(Location l, FieldList f)
		{
			StringBuilder sb = new StringBuilder();
			foreach (FieldItem field in f.Items)
			{
				object v = field.Value;
				if (IsComputed(field.Name) || v == DBNull.Value)
					continue;
				sb.Append(field.Name).Append('\t').Append(Encode(v)).Append('\n');
			}
			File.WriteAllText(PropsPath(l.Path), sb.ToString(), new UTF8Encoding(false));
		}

		public static void Delete(Location l)
		{
			if (Directory.Exists(l.Path))
				Directory.Delete(l.Path, true);
			else if (File.Exists(l.Path))
				File.Delete(l.Path);
			else
				throw Error("The object " + l.Url + " was not found", NotFound);
			string props = PropsPath(l.Path);
			if (File.Exists(props))
				File.Delete(props);
		}

		static readonly string[] TypeNames = { "string", "bool", "byte", "short", "int", "long", "float", "double", "decimal", "datetime", "guid", "bytes" };
		static readonly Type[] Types = { typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(Guid), typeof(byte[]) };

		static string TypeName(Type t)
		{
			int i = Array.IndexOf(Types, t);
			return i < 0 ? null : TypeNames[i];
		}

		static string Text(object v)
		{
			if (v is string)
				return ((string)v).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
			if (v is DateTime)
				return ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
			if (v is byte[])
				return Convert.ToBase64String((byte[])v);
			if (v is double)
				return ((double)v).ToString("R", CultureInfo.InvariantCulture);
			if (v is float)
				return ((float)v).ToString("R", CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		// type TAB value... for one property value; a value of a type not listed is kept as its string.
		static string Encode(object v)
		{
			string type = TypeName(v.GetType());
			if (type != null)
				return type + "\t" + Text(v);
			if (v is Array)
			{
				string element = TypeName(v.GetType().GetElementType());
				StringBuilder sb = new StringBuilder(element != null ? element + "[]" : "object[]");
				foreach (object e in (Array)v)
				{
					sb.Append('\t');
					if (element == null)
						sb.Append(TypeName(e.GetType()) ?? "string").Append(':');
					sb.Append(Text(e));
				}
				return sb.ToString();
			}
			return "string\t" + Text(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		static object Parse(string type, string text)
		{
			switch (type)
			{
				case "string":
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < text.Length; i++)
					{
						char c = text[i];
						if (c == '\\' && i + 1 < text.Length)
						{
							c = text[++i];
							c = c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c;
						}
						sb.Append(c);
					}
					return sb.ToString();
				case "bool":
					return bool.Parse(text);
				case "datetime":
					return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				case "guid":
					return new Guid(text);
				case "bytes":
					return Convert.FromBase64String(text);
			}
			int t = Array.IndexOf(TypeNames, type);
			if (t < 0)
				throw new FormatException("Unknown property type " + type);
			return Convert.ChangeType(text, Types[t], CultureInfo.InvariantCulture);
		}

		static object Decode(string[] cols)
		{
			string type = cols.Length > 1 ? cols[1] : "string";
			if (!type.EndsWith("[]"))
				return Parse(type, cols.Length > 2 ? cols[2] : "");
			string element = type.Substring(0, type.Length - 2);
			Array a = Array.CreateInstance(element == "object" ? typeof(object) : Types[Array.IndexOf(TypeNames, element)], cols.Length - 2);
			for (int i = 2; i < cols.Length; i++)
			{
				if (element == "object")
				{
					int colon = cols[i].IndexOf(':');
					a.SetValue(Parse(cols[i].Substring(0, colon), cols[i].Substring(colon + 1)), i - 2);
				}
				else
					a.SetValue(Parse(element, cols[i]), i - 2);
			}
			return a;
		}
	}
}
