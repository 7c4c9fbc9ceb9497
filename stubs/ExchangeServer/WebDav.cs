// Stand-in for the mail server's WebDAV service: SEARCH (ExOLEDB SQL in a DAV:searchrequest) on
// folders and PROPPATCH (DAV:propertyupdate) on items under http://localhost/exchange/<alias>/...
// and http://localhost/public/..., answered from the mail store through the ADODB stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ExchangeServer
{
	public class WebDav
	{
		private const string DavNs = "DAV:";
		private const string TypeNs = "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/";
		private const string ValueNs = "xml:";

		// Types of the properties whose store value does not tell its WebDAV type.
		private static readonly Dictionary<string, string> knownTypes = new Dictionary<string, string>
		{
			{ "http://schemas.microsoft.com/mapi/dlmembers", "mv.bin.base64" },
		};

		private HttpListener listener = new HttpListener();

		public WebDav(int port)
		{
			listener.Prefixes.Add("http://localhost:" + port + "/");
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		public void Start()
		{
			listener.Start();
		}

		public void Run()
		{
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Handle(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(context.Request.HttpMethod + " " + context.Request.Url + ": " + e);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		private void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			XmlDocument body = new XmlDocument();
			body.Load(request.InputStream);
			string origin = request.Url.Scheme + "://" + request.Url.Authority;

			// Only SEARCH and PROPPATCH are served here, while Exchange's WebDAV service also
			// answers PROPFIND, GET and other methods; another method gets 405 only when its body
			// is XML, since otherwise Load has already thrown and Run answers 500.
			if (request.HttpMethod == "SEARCH")
				Search(context, body, origin);
			else if (request.HttpMethod == "PROPPATCH")
				PropPatch(context, body, origin);
			else
				context.Response.StatusCode = 405;
		}

		private void Search(HttpListenerContext context, XmlDocument body, string origin)
		{
			string sql = body.GetElementsByTagName("sql", DavNs).Item(0).InnerText;
			// The FROM clause must be a quoted URL, so a SCOPE('shallow traversal of ...') there,
			// which Exchange accepts, gets 400 here; whatever follows the URL, such as WHERE or
			// ORDER BY, goes to the store unchanged.
			Match query = Regex.Match(sql, "^\\s*SELECT\\s+(.*?)\\s+FROM\\s+\"([^\"]*)\"(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (!query.Success)
			{
				context.Response.StatusCode = 400;
				return;
			}

			// The select list: quoted names, each with an optional "as <alias>" that names its element.
			List<string> names = new List<string>();
			List<string> tags = new List<string>();
			foreach (Match column in Regex.Matches(query.Groups[1].Value, "\"([^\"]+)\"(?:\\s+as\\s+([^\\s,]+))?", RegexOptions.IgnoreCase))
			{
				names.Add(column.Groups[1].Value);
				tags.Add(column.Groups[2].Success ? column.Groups[2].Value : null);
			}

			string folderUrl = ToStoreUrl(query.Groups[2].Value);
			if (folderUrl == null)
			{
				context.Response.StatusCode = 404;
				return;
			}
			StringBuilder storeSql = new StringBuilder("SELECT \"DAV:href\"");
			foreach (string name in names)
				storeSql.Append(", \"" + name + "\"");
			storeSql.Append(" FROM \"" + folderUrl + "\"" + query.Groups[3].Value);

			MemoryStream output = new MemoryStream();
			lock (Program.StoreLock)
			{
				ADODB.Connection connection = new ADODB.ConnectionClass();
				ADODB.Recordset rows = new ADODB.RecordsetClass();
				try
				{
					connection.Provider = "ExoleDb.DataSource";
					connection.Open(folderUrl, "", "", 0);
					rows.Open(storeSql.ToString(), connection, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
				}
				catch (COMException)
				{
					context.Response.StatusCode = 404;
					return;
				}

				XmlWriter writer = StartMultistatus(output);
				while (!rows.EOF)
				{
					writer.WriteStartElement("a", "response", DavNs);
					writer.WriteElementString("a", "href", DavNs, ToHttpUrl(rows.Fields["DAV:href"].Value.ToString(), origin));
					for (int found = 1; found >= 0; found--)
					{
						// Properties the item has go under 200, those it lacks under 404, as empty elements.
						bool started = false;
						for (int i = 0; i < names.Count; i++)
						{
							object value = rows.Fields[names[i]].Value;
							if ((found == 1) == (value is DBNull))
								continue;
							if (!started)
							{
								writer.WriteStartElement("a", "propstat", DavNs);
								writer.WriteElementString("a", "status", DavNs, found == 1 ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Resource Not Found");
								writer.WriteStartElement("a", "prop", DavNs);
								started = true;
							}
							if (tags[i] != null)
								writer.WriteStartElement(tags[i], "");
							else
								writer.WriteStartElement(LocalName(names[i]), Namespace(names[i]));
							if (found == 1)
								WriteValue(writer, names[i], value);
							writer.WriteEndElement();
						}
						if (started)
						{
							writer.WriteEndElement();
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
					rows.MoveNext();
				}
				writer.WriteEndDocument();
				writer.Flush();
				rows.Close();
				connection.Close();
			}
			SendMultistatus(context, output);
		}

		private void PropPatch(HttpListenerContext context, XmlDocument body, string origin)
		{
			string itemUrl = ToStoreUrl(context.Request.Url.AbsolutePath);
			if (itemUrl == null)
			{
				context.Response.StatusCode = 404;
				return;
			}

			List<XmlElement> props = new List<XmlElement>();
			// Only set elements are read: properties under remove, which PROPPATCH in RFC 4918
			// deletes, are ignored here.
			foreach (XmlNode set in body.GetElementsByTagName("set", DavNs))
			{
				foreach (XmlNode prop in set.ChildNodes)
				{
					if (prop.LocalName != "prop" || prop.NamespaceURI != DavNs)
						continue;
					foreach (XmlNode property in prop.ChildNodes)
					{
						if (property is XmlElement)
							props.Add((XmlElement)property);
					}
				}
			}

			lock (Program.StoreLock)
			{
				ADODB.Record record = new ADODB.RecordClass();
				try
				{
					record.Open(itemUrl, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				}
				catch (COMException)
				{
					context.Response.StatusCode = 404;
					return;
				}
				foreach (XmlElement property in props)
				{
					object value;
					if (property.GetAttribute("dt", TypeNs).StartsWith("mv."))
					{
						List<string> values = new List<string>();
						foreach (XmlNode v in property.ChildNodes)
						{
							if (v is XmlElement)
								values.Add(v.InnerText);
						}
						value = values.ToArray();
					}
					else
						value = property.InnerText;
					record.Fields[property.NamespaceURI + property.LocalName].Value = value;
				}
				record.Fields.Update();
				record.Close();
			}

			MemoryStream output = new MemoryStream();
			XmlWriter writer = StartMultistatus(output);
			writer.WriteStartElement("a", "response", DavNs);
			writer.WriteElementString("a", "href", DavNs, ToHttpUrl(itemUrl, origin));
			writer.WriteStartElement("a", "propstat", DavNs);
			writer.WriteElementString("a", "status", DavNs, "HTTP/1.1 200 OK");
			writer.WriteStartElement("a", "prop", DavNs);
			// Every property is reported as 200 OK, unlike RFC 4918, where a property that fails
			// gets its own status; here a failure in the field writes ends the whole request, and
			// Run answers 500.
			foreach (XmlElement property in props)
			{
				writer.WriteStartElement(property.LocalName, property.NamespaceURI);
				writer.WriteEndElement();
			}
			writer.WriteEndDocument();
			writer.Flush();
			SendMultistatus(context, output);
		}

		private static XmlWriter StartMultistatus(Stream output)
		{
			XmlWriter writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
			writer.WriteStartDocument();
			writer.WriteStartElement("a", "multistatus", DavNs);
			writer.WriteAttributeString("xmlns", "b", null, TypeNs);
			writer.WriteAttributeString("xmlns", "c", null, ValueNs);
			return writer;
		}

		private static void SendMultistatus(HttpListenerContext context, MemoryStream output)
		{
			context.Response.StatusCode = 207;
			context.Response.StatusDescription = "Multi-Status";
			context.Response.ContentType = "text/xml";
			context.Response.ContentLength64 = output.Length;
			context.Response.OutputStream.Write(output.GetBuffer(), 0, (int)output.Length);
		}

		// A value as the text of its element, with its type in b:dt; several values each in a <c:v>.
		private static void WriteValue(XmlWriter writer, string name, object value)
		{
			string type;
			knownTypes.TryGetValue(name, out type);
			if (value is Array && !(value is byte[]))
			{
				writer.WriteAttributeString("b", "dt", TypeNs, type ?? "mv.string");
				foreach (object v in (Array)value)
					writer.WriteElementString("c", "v", ValueNs, Text(v));
				return;
			}
			if (value is byte[])
				type = "bin.base64";
			else if (value is DateTime)
				type = "dateTime.tz";
			if (type != null)
				writer.WriteAttributeString("b", "dt", TypeNs, type);
			writer.WriteString(Text(value));
		}

		private static string Text(object value)
		{
			if (value is byte[])
				return Convert.ToBase64String((byte[])value);
			if (value is DateTime)
				return ((DateTime)value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
			return value.ToString();
		}

		// "urn:schemas:httpmail:subject" -> "urn:schemas:httpmail:" and "subject".
		private static string Namespace(string name)
		{
			return name.Substring(0, name.LastIndexOfAny(new char[] { '/', ':', '#' }) + 1);
		}

		private static string LocalName(string name)
		{
			return name.Substring(name.LastIndexOfAny(new char[] { '/', ':', '#' }) + 1);
		}

		// "http://localhost/exchange/alice/Contacts" -> "file://./backofficestorage/example.com/MBX/alice/Contacts",
		// "/public/Marketing" -> ".../<domain>/public folders/Marketing"; null for no such mailbox or store.
		private static string ToStoreUrl(string url)
		{
			int scheme = url.IndexOf("://");
			if (scheme >= 0)
			{
				int path = url.IndexOf('/', scheme + 3);
				url = path < 0 ? "/" : url.Substring(path);
			}
			List<string> segments = new List<string>();
			foreach (string segment in url.Split('/'))
			{
				if (segment.Length > 0)
					segments.Add(Uri.UnescapeDataString(segment));
			}
			if (segments.Count >= 2 && segments[0].Equals("exchange", StringComparison.OrdinalIgnoreCase))
			{
				string domain = Program.FindDomain("MBX/" + segments[1]);
				if (domain == null)
					return null;
				segments.RemoveAt(0);
				return Program.StoreRoot + domain + "/MBX/" + string.Join("/", segments);
			}
			if (segments.Count >= 1 && segments[0].Equals("public", StringComparison.OrdinalIgnoreCase))
			{
				string domain = Program.FindDomain("public folders");
				if (domain == null)
					return null;
				segments.RemoveAt(0);
				return Program.StoreRoot + domain + "/public folders/" + string.Join("/", segments);
			}
			return null;
		}

		// The reverse of ToStoreUrl, with each segment escaped.
		private static string ToHttpUrl(string storeUrl, string origin)
		{
			string rest = storeUrl.Substring(storeUrl.IndexOf("backofficestorage/") + "backofficestorage/".Length);
			List<string> segments = new List<string>();
			foreach (string segment in rest.Split('/'))
			{
				if (segment.Length > 0)
					segments.Add(Uri.EscapeDataString(segment));
			}
			// segments[0] is the domain, segments[1] MBX or "public folders".
			string top = segments[1].Equals("MBX", StringComparison.OrdinalIgnoreCase) ? "/exchange/" : "/public/";
			return origin + top + string.Join("/", segments.GetRange(2, segments.Count - 2));
		}
	}
}
