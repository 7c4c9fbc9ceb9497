/*
 * Lists mailboxes by searching Active Directory under the session's root object for user accounts
 * that have a homeMDB value, and builds a MailBox from each account's mail attribute. The list is
 * rebuilt on every GetEnumerator call. The indexer and Parent always return null.
 */
using System;
using ADODB;
using CDO;
using System.Collections;
using System.DirectoryServices;

namespace ExchangeBackup
{
	/// <summary>
	/// Holder of Exchange MailBoxes
	/// </summary>
	public class MailBoxes : IDirectories
	{
		ArrayList _items;
		string	_path;
		Session	_session;
		IDirectory _parent;
		

		public MailBoxes(Session session)
		{
			_session = session;
		}

		public IDirectory this[string path] 
		{
			get { return null;}
		}

		public IDirectory Parent 
		{
			get { return null;}
		}

		public IEnumerator GetEnumerator()
		{
			FillMailBoxes();
			return _items.GetEnumerator();
		}


		private void FillMailBoxes()
		{
			_items = new ArrayList();

			MailBox _mailBox;
				
			DirectoryEntry Root_DE = _session.ActiveDirectoryObject;
			DirectorySearcher ADsearcher = new DirectorySearcher();
			ADsearcher.SearchRoot = Root_DE;
			ADsearcher.Filter = "(&(objectClass=user)(homeMDB=*))";
			SearchResultCollection results = ADsearcher.FindAll();
			
			foreach (SearchResult result in results)
			{
				// An account whose MailBox construction throws, or whose Email is null, is left
				// out without being reported.
				try
				{
					string _email = GetProperty(result, "mail");
					_mailBox = new MailBox(_email, _session,null);

					if(_mailBox.Email != null)
						_items.Add(_mailBox);
				}
				catch(Exception)
				{
					// Account is not a valid CdoObje MailBox
				}
			}
			results.Dispose();
			ADsearcher.Dispose();
		}

		private static string GetProperty(SearchResult searchResult, string PropertyName)
		{
			// Returns the first value of the property, or an empty string when the result lacks
			// it. That empty string is still passed on to MailBox.
			if (searchResult.Properties.Contains(PropertyName))
			{
				return searchResult.Properties[PropertyName][0].ToString();
			}
			else
			{
				return string.Empty;
			}
		}
	}
}
