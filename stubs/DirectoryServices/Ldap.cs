// Stand-in for ADSI's LDAP plumbing (server location, bind, DN and error handling) behind
// System.DirectoryServices: connects to slapd with Novell.Directory.Ldap.
// ADSI_LDAP_SERVER (host:port, default 127.0.0.1:389) is the directory server of a serverless path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
	internal static class Ldap
	{
		// What an entry loads: its attributes and the structural class (for SchemaClassName).
		internal static readonly string[] EntryAttributes = { "*", "structuralObjectClass" };

		// Open connections, one per server and bind, shared by every entry: Novell.Directory.Ldap
		// stops a connection's reader thread with Thread.Abort on Disconnect, which Mono 6.8 can fail
		// on with a runtime assertion, so connections are kept rather than disconnected.
		static readonly Dictionary<string, LdapConnection> connections = new Dictionary<string, LdapConnection>();

		// Connects to the directory server and binds as bindDn, or anonymously when it is null.
		internal static LdapConnection Connect(string bindDn, string password)
		{
			// An LDAP simple bind with a DN and no password would be an anonymous one; ADSI fails it.
			if (bindDn != null && string.IsNullOrEmpty(password))
				throw new COMException("Logon failure: unknown user name or bad password.", unchecked((int)0x8007052E));
			string server = Environment.GetEnvironmentVariable("ADSI_LDAP_SERVER");
			if (string.IsNullOrEmpty(server))
				server = "127.0.0.1:389";
			string host = server;
			int port = 389;
			int colon = server.LastIndexOf(':');
			if (colon >= 0)
			{
				host = server.Substring(0, colon);
				port = int.Parse(server.Substring(colon + 1));
			}
			string key = server + "\n" + bindDn + "\n" + password;
			LdapConnection conn;
			lock (connections)
			{
				if (connections.TryGetValue(key, out conn) && conn.Connected)
					return conn;
			}
			conn = new LdapConnection();
			try
			{
				conn.Connect(host, port);
				if (bindDn != null)
					conn.Bind(LdapConnection.Ldap_V3, bindDn, password == null ? "" : password);
			}
			catch (LdapException e)
			{
				throw Error(e);
			}
			lock (connections)
				connections[key] = conn;
			return conn;
		}

		// Runs a search with the given connection and returns the entries found.
		internal static ArrayList Search(LdapConnection conn, string baseDn, int scope, string filter, string[] attributes)
		{
			ArrayList entries = new ArrayList();
			try
			{
				LdapSearchResults results = conn.Search(baseDn, scope, filter, attributes, false);
				while (results.hasMore())
					entries.Add(results.next());
			}
			catch (LdapException e)
			{
				throw Error(e);
			}
			return entries;
		}

		// The DN of a user name that is not a DN: an anonymous search for the account name or the
		// user principal name in the domain of the entry to be bound.
		internal static string FindUser(string user, string entryDn)
		{
			if (user.IndexOf('=') >= 0)
				return user;
			string value = EscapeFilter(user);
			ArrayList found = Search(Connect(null, null), DomainOf(entryDn), LdapConnection.SCOPE_SUB,
				"(|(sAMAccountName=" + value + ")(userPrincipalName=" + value + "))", new string[] { "1.1" });
			if (found.Count == 0)
				throw new COMException("Logon failure: unknown user name or bad password.", unchecked((int)0x8007052E));
			return ((LdapEntry)found[0]).DN;
		}

		// The exception ADSI raises for an LDAP result code.
		internal static Exception Error(LdapException e)
		{
			int hresult;
			switch (e.ResultCode)
			{
				case LdapException.NO_SUCH_OBJECT:
					hresult = unchecked((int)0x80072030);
					break;
				case LdapException.INVALID_CREDENTIALS:
					hresult = unchecked((int)0x8007052E);
					break;
				case LdapException.INSUFFICIENT_ACCESS_RIGHTS:
					hresult = unchecked((int)0x80070005);
					break;
				case LdapException.ENTRY_ALREADY_EXISTS:
					hresult = unchecked((int)0x80071392);
					break;
				case LdapException.CONNECT_ERROR:
					hresult = unchecked((int)0x8007203A);
					break;
				default:
					hresult = unchecked((int)0x80004005);
					break;
			}
			string message = e.Message;
			if (!string.IsNullOrEmpty(e.LdapErrorMessage))
				message += ": " + e.LdapErrorMessage;
			return new COMException(message, hresult);
		}

		// The DN of an ADsPath: "LDAP://<DN>", or "LDAP://<dotted domain>" for the domain's root.
		internal static string PathToDN(string path)
		{
			string rest = path;
			if (rest.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
				rest = rest.Substring(7);
			if (rest.IndexOf('=') >= 0)
				return FormatDN(rest);
			return "DC=" + string.Join(",DC=", rest.Split('.'));
		}

		// A DN as ADSI gives it: attribute types in upper case, no blanks around them.
		internal static string FormatDN(string dn)
		{
			StringBuilder sb = new StringBuilder();
			bool inType = true;
			bool escaped = false;
			foreach (char c in dn)
			{
				if (inType)
				{
					if (c == '=')
						inType = false;
					if (c != ' ')
						sb.Append(char.ToUpperInvariant(c));
					continue;
				}
				if (escaped)
					escaped = false;
				else if (c == '\\')
					escaped = true;
				else if (c == ',' || c == '+')
					inType = true;
				sb.Append(c);
			}
			return sb.ToString();
		}

		// The RDNs of a DN, first one first.
		internal static ArrayList SplitDN(string dn)
		{
			ArrayList rdns = new ArrayList();
			int start = 0;
			for (int i = 0; i < dn.Length; i++)
			{
				if (dn[i] == '\\')
					i++;
				else if (dn[i] == ',')
				{
					rdns.Add(dn.Substring(start, i - start));
					start = i + 1;
				}
			}
			rdns.Add(dn.Substring(start));
			return rdns;
		}

		// The DC= part of a DN (empty when it has none, so that slapd's defaultsearchbase applies).
		internal static string DomainOf(string dn)
		{
			ArrayList dcs = new ArrayList();
			foreach (string rdn in SplitDN(dn))
				if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
					dcs.Add(rdn);
			return string.Join(",", (string[])dcs.ToArray(typeof(string)));
		}

		// The value of an RDN ("CN=a\,b" gives "a,b").
		internal static string RdnValue(string rdn)
		{
			string value = rdn.Substring(rdn.IndexOf('=') + 1);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '\\' && i + 1 < value.Length)
				{
					i++;
					if (i + 1 < value.Length && Uri.IsHexDigit(value[i]) && Uri.IsHexDigit(value[i + 1]))
					{
						sb.Append((char)Convert.ToInt32(value.Substring(i, 2), 16));
						i++;
						continue;
					}
				}
				sb.Append(value[i]);
			}
			return sb.ToString();
		}

		internal static string EscapeFilter(string value)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in value)
			{
				if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
					sb.Append('\\').Append(((int)c).ToString("x2"));
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
