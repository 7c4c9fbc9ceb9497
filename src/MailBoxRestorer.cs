/*
 * Recreates a backed-up mailbox in the directory. Init must come first: it stores the session,
 * metadata and backup path that DirectoryExist and CreateDirectory read. DirectoryExist looks for
 * a user by the metadata's mail address. CreateDirectory finds the user by name, creates the
 * mailbox in the session's home store, sets the mail address, then sends test messages until the
 * mailbox's store path opens.
 */
namespace ExchangeBackup
{
	using System;
	using System.Web.Mail;
	using System.Text;
	using System.Runtime.InteropServices;
	using System.DirectoryServices;
	using ADODB;
	using CDO;
	using CDOEXM;

	public class MailBoxRestorer:IRestorer
	{
		private Session _session;
		private Metadata _metadata;
		private string _BackupPath;
		private RestorerItemFailedEventHandler itemFailed;

		public MailBoxRestorer()
		{
		}

		public event RestorerItemFailedEventHandler RestoreItemFailed
		{
			add
			{
				itemFailed += value;
			}
			remove
			{
				itemFailed -= value;
			}
		}

		public void Restore(RestoreMode mode)
		{
			
		}

		public void Init(string backupPath,Metadata metadata,Session session)
		{
			_session=session;
			_metadata=metadata;
			_BackupPath=backupPath;
		}

		public bool DirectoryExist()
		{
			DirectorySearcher searcher=new DirectorySearcher();
			searcher.SearchRoot=_session.ActiveDirectoryObject;
			string ename=_metadata.Href;
			// A bare alias gets the session's domain appended, so "a" is searched as "a@" followed
			// by Session.Domain.
			if(ename.IndexOf("@")<0)
			{
				ename=ename+"@"+_session.Domain;
			}
			// Escaping makes characters such as * or ( in the address match literally instead of
			// changing the filter.
			searcher.Filter=string.Format("(&(objectClass=user)(mail={0}))",EscapeLdapFilterValue(ename));
			SearchResult sr=searcher.FindOne();

			if(sr==null)
				return false;
			else
				return true;
		}

		public void CreateDirectory()
		{

			DirectorySearcher searcher=new DirectorySearcher();
			searcher.SearchRoot=_session.ActiveDirectoryObject;
			// The user is found by the metadata's "name" property, not by its address; when no
			// user matches, the exception below is thrown before anything is changed.
			searcher.Filter=string.Format("(&(objectClass=user)(name={0}))",EscapeLdapFilterValue(System.Convert.ToString(_metadata.GetProperty("name"))));
			SearchResult sr=searcher.FindOne();

			if (sr==null)
				throw new RestorerCreateDirectoryException("Can't create malbox, because user"+_metadata.GetProperty("name")+" not exist" ,"MailBox");

			DirectoryEntry de=sr.GetDirectoryEntry();
			CDOEXM.IMailboxStore mailbox=(IMailboxStore)de.NativeObject;
			mailbox.CreateMailbox(_session.HomeMDB);

			string alias;
			string domainName;
			string mailBoxStorePath;
			if(_metadata.Href.IndexOf("@")>0)
			{
				alias=_metadata.Href.Substring(0,_metadata.Href.IndexOf("@"));
				domainName=_metadata.Href.Substring(_metadata.Href.IndexOf("@")+1);
				mailBoxStorePath=string.Format("file://backofficestorage/{0}/MBX/{1}/",domainName,alias);
			}
			else
			{
				alias=_metadata.Href;
				domainName=_session.Domain;
				mailBoxStorePath=_session.MailBoxStorePath+"/"+_metadata.Href+"/";
			}

			// The address is committed before it is read back, so alias comes from mailnickname
			// and newname from the stored mail value, which becomes the test message's recipient.
			de.Properties["mail"].Value=alias+"@"+domainName;
			de.CommitChanges();
			alias=de.Properties["mailnickname"].Value.ToString();
			string newname=de.Properties["mail"].Value.ToString();

			de.Close();

			// Mail goes through the SMTP service on this machine, authenticating with the
			// session's user and password through the CDO configuration fields.
			SmtpMail.SmtpServer=System.Environment.MachineName;   //发送服务器
			MailMessage mail = new MailMessage();
			mail.From=_session.User+"@"+_session.Domain;
			mail.To=newname;
			mail.Subject="test message";
			mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/smtpauthenticate","1");
			mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendusername",_session.User);
			mail.Fields.Add("http://schemas.microsoft.com/cdo/configuration/sendpassword",_session.Password);

			//	反复发送测试邮件，直到新邮箱可以访问
			int retryCount=6;
			bool isMailboxComplete=false;
			// Each pass sends a message, waits 30 seconds and opens the store path read-only with
			// adFailIfNotExists; success ends the loop. Any failure, in the send or the open,
			// counts down from 6, so the seventh failure throws.
			while(isMailboxComplete==false)
			{
				//	重新开始访问
				IFolder folder=new CDO.FolderClass();

				try
				{
					SmtpMail.Send(mail);
					System.Threading.Thread.Sleep(30000);
					folder.DataSource.Open(mailBoxStorePath,null,ADODB.ConnectModeEnum.adModeRead,RecordCreateOptionsEnum.adFailIfNotExists,RecordOpenOptionsEnum.adOpenSource,_session.User,_session.Password);
					isMailboxComplete=true;

				}
				catch (Exception exception)
				{
					if ((--retryCount)<0)
					{
						// The last failure is kept as the inner exception.
						throw new RestorerCreateDirectoryException("Failed to create mailbox.Timeout", "mailboxPath", exception);
						
					}
				}
				finally
				{
					//	清理战场
					if (Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
				}
			}
		}

		/// <summary>
		/// Replaces the characters that LDAP filter values escape with a backslash and two hex
		/// digits: "a*(b" becomes "a\2a\28b". A null input is returned as null.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if(value==null)
				return value;

			StringBuilder sb=new StringBuilder();
			foreach(char c in value)
			{
				switch(c)
				{
					case '\\': sb.Append("\\5c"); break;
					case '*': sb.Append("\\2a"); break;
					case '(': sb.Append("\\28"); break;
					case ')': sb.Append("\\29"); break;
					case '\0': sb.Append("\\00"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		public Metadata Metadata
		{
			get	{return _metadata;}
		}
	}
}
