// Stand-in for the mail server's SMTP service: plain SMTP (RFC 5321) on all addresses of this
// machine; each message is delivered into each recipient's Inbox in the mail store through the
// ADODB and CDO stand-ins, the mailbox folder and its Inbox being created on first delivery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ExchangeServer
{
	public class Smtp
	{
		// Latin-1 maps bytes to chars one to one, so a message is kept byte for byte.
		private static readonly Encoding Bytes = Encoding.GetEncoding(28591);

		private TcpListener listener;

		public Smtp(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
		}

		public void Start()
		{
			listener.Start();
		}

		public void Run()
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private void Serve(TcpClient client)
		{
			try
			{
				Converse(client);
			}
			catch (IOException)
			{
				// The client went away.
			}
			client.Close();
		}

		private void Converse(TcpClient client)
		{
			// Replies are written straight to the connection; commands are read through a buffer.
			Stream stream = client.GetStream();
			Stream input = new BufferedStream(stream);
			string host = Environment.MachineName;
			string from = null;
			List<string> recipients = new List<string>();
			Reply(stream, "220 " + host + " ESMTP ready");
			string line;
			while ((line = ReadLine(input)) != null)
			{
				string verb = line.Split(' ')[0].ToUpperInvariant();
				string argument = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
				switch (verb)
				{
					case "EHLO":
						Reply(stream, "250-" + host + "\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME");
						break;
					case "HELO":
						Reply(stream, "250 " + host);
						break;
					case "AUTH":
						// Credentials are taken without checking them.
						string[] parts = argument.Split(' ');
						if (parts[0].ToUpperInvariant() == "LOGIN")
						{
							if (parts.Length < 2)
							{
								Reply(stream, "334 VXNlcm5hbWU6");
								ReadLine(input);
							}
							Reply(stream, "334 UGFzc3dvcmQ6");
							ReadLine(input);
						}
						else if (parts.Length < 2)
						{
							Reply(stream, "334 ");
							ReadLine(input);
						}
						Reply(stream, "235 2.7.0 Authentication successful");
						break;
					case "MAIL":
						from = Address(argument);
						recipients.Clear();
						Reply(stream, "250 2.1.0 Sender OK");
						break;
					case "RCPT":
						string recipient = Address(argument);
						int at = recipient.LastIndexOf('@');
						// Only the domain is checked: any local part at a domain with a store
						// folder is accepted, and its mailbox folders are created on delivery,
						// whereas Exchange rejects or bounces mail for a mailbox it does not have.
						if (at <= 0 || Program.DomainFolder(recipient.Substring(at + 1)) == null)
						{
							Reply(stream, "550 5.1.1 Unknown recipient domain: " + recipient);
							break;
						}
						recipients.Add(recipient);
						Reply(stream, "250 2.1.5 Recipient OK");
						break;
					case "DATA":
						if (from == null || recipients.Count == 0)
						{
							Reply(stream, "503 5.5.1 Need MAIL and RCPT first");
							break;
						}
						Reply(stream, "354 End data with <CR><LF>.<CR><LF>");
						StringBuilder message = new StringBuilder();
						while ((line = ReadLine(input)) != null && line != ".")
							message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
						if (line == null)
							return;
						try
						{
							foreach (string to in recipients)
								Deliver(to, Bytes.GetBytes(message.ToString()));
							// Each message is already written into every Inbox when this reply
							// goes out; a real mail server answers 250 once the message is queued
							// and delivers it afterwards.
							Reply(stream, "250 2.6.0 Queued mail for delivery");
						}
						catch (Exception e)
						{
							Console.Error.WriteLine("SMTP delivery to " + string.Join(", ", recipients) + ": " + e);
							Reply(stream, "451 4.3.0 Delivery failed: " + e.Message.Replace("\r", " ").Replace("\n", " "));
						}
						from = null;
						recipients.Clear();
						break;
					case "RSET":
						from = null;
						recipients.Clear();
						Reply(stream, "250 2.0.0 Resetting");
						break;
					case "NOOP":
						Reply(stream, "250 2.0.0 OK");
						break;
					case "QUIT":
						Reply(stream, "221 2.0.0 " + host + " closing connection");
						return;
					default:
						Reply(stream, "500 5.3.3 Unrecognized command");
						break;
				}
			}
		}

		// "FROM:<a@b> SIZE=10" -> "a@b"
		private static string Address(string argument)
		{
			string value = argument.Substring(argument.IndexOf(':') + 1).Trim();
			int start = value.IndexOf('<');
			if (start >= 0)
				value = value.Substring(start + 1, value.IndexOf('>') - start - 1);
			else
				value = value.Split(' ')[0];
			return value;
		}

		private static void Deliver(string recipient, byte[] message)
		{
			int at = recipient.LastIndexOf('@');
			string mailbox = Program.StoreRoot + Program.DomainFolder(recipient.Substring(at + 1)) + "/MBX/" + recipient.Substring(0, at);
			string inbox = mailbox + "/Inbox";
			lock (Program.StoreLock)
			{
				CreateFolder(mailbox.Substring(0, mailbox.LastIndexOf('/')));
				CreateFolder(mailbox);
				CreateFolder(inbox);

				CDO.ItemClass item = new CDO.ItemClass();
				item.GetStream().Write(message);
				item.ContentClass = "urn:content-classes:message";
				item.Fields.Append("http://schemas.microsoft.com/exchange/outlookmessageclass", ADODB.DataTypeEnum.adVarChar, 255, ADODB.FieldAttributeEnum.adFldUnspecified, "IPM.Note");
				item.Fields.Append("urn:schemas:httpmail:datereceived", ADODB.DataTypeEnum.adVariant, 8, ADODB.FieldAttributeEnum.adFldUnspecified, DateTime.UtcNow);
				item.Fields.Update();
				item.DataSource.SaveTo(UniqueItemUrl(inbox, Subject(message)), null, ADODB.ConnectModeEnum.adModeWrite, ADODB.RecordCreateOptionsEnum.adCreateOverwrite, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
			}
		}

		private static void CreateFolder(string url)
		{
			ADODB.Record record = new ADODB.RecordClass();
			record.Open(url, null, ADODB.ConnectModeEnum.adModeReadWrite, ADODB.RecordCreateOptionsEnum.adCreateCollection | ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
			record.Close();
		}

		// Items are named by their subject, as the real store names them: "<subject>.EML",
		// then "<subject>-2.EML" and so on.
		private static string UniqueItemUrl(string folder, string subject)
		{
			for (int n = 1; ; n++)
			{
				string url = folder + "/" + subject + (n > 1 ? "-" + n : "") + ".EML";
				ADODB.Record record = new ADODB.RecordClass();
				try
				{
					record.Open(url, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adFailIfNotExists, ADODB.RecordOpenOptionsEnum.adOpenRecordUnspecified, "", "");
				}
				catch (COMException)
				{
					return url;
				}
				record.Close();
			}
		}

		// The Subject header of the message, made fit for an item name; "No Subject" if there is none.
		private static string Subject(byte[] message)
		{
			StringBuilder subject = null;
			foreach (string line in Bytes.GetString(message).Split(new string[] { "\r\n" }, StringSplitOptions.None))
			{
				if (line.Length == 0)
					break;
				if (subject != null && (line[0] == ' ' || line[0] == '\t'))
					subject.Append(line);
				else if (subject != null)
					break;
				else if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
					subject = new StringBuilder(line.Substring(8));
			}
			string name = subject == null ? "" : subject.ToString().Trim();
			foreach (char c in "/\\:*?\"<>|\t")
				name = name.Replace(c, '_');
			return name.Length == 0 ? "No Subject" : name;
		}

		private static string ReadLine(Stream stream)
		{
			MemoryStream line = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) != '\n')
			{
				if (b < 0)
					return line.Length == 0 ? null : Bytes.GetString(line.ToArray());
				line.WriteByte((byte)b);
			}
			string text = Bytes.GetString(line.ToArray());
			return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
		}

		private static void Reply(Stream stream, string text)
		{
			byte[] bytes = Bytes.GetBytes(text + "\r\n");
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}
	}
}
