/*
 * Writes address list entries back into the directory over LDAP from restored metadata. Init must
 * run first, because every other member reads the metadata, session credentials and store path it
 * stores. DirectoryExist checks for the entry, CreateDirectory adds it as a new
 * addressBookContainer, and Restore finds the existing entry and overwrites a fixed set of its
 * attributes. Both CreateDirectory and Restore split the metadata Href into a child name and a
 * parent path in the same way.
 */
using System;
using System.DirectoryServices;

namespace ExchangeBackup
{
	/// <summary>
	/// Store Exchange LDAP AdressList items
	/// </summary>
	public class AddressListRestorer :IRestorer
	{
		Session _session;
		Metadata _metadata;
		string _BackupPath;
				
		public AddressListRestorer()
		{
		}
		
		public event RestorerItemFailedEventHandler RestoreItemFailed;
		
		public void Restore(RestoreMode  mode) 
		{
			string _childName = "";
			string _parentDN = "";

			try
			{
				if (_metadata.Href.IndexOf(",") > 0)
				{
					_childName = _metadata.Href.Substring(0, _metadata.Href.IndexOf (","));
					_parentDN = _metadata.Href.Substring( _metadata.Href.IndexOf (",")+1);
					_parentDN = "LDAP://" + _parentDN + "," + _session.AdressListStorePath.Substring(7);
				}
				else
				{
					_childName = _metadata.Href;
					_parentDN = _session.AdressListStorePath;
				}	

				System.DirectoryServices.DirectoryEntry _parent = new DirectoryEntry(_parentDN, _session.User, _session.Password);
				DirectoryEntry _child = _parent.Children.Find(_childName);
				
				// Only these four attributes are copied onto the existing entry, and any other
				// metadata property is ignored.
				foreach(MetadataProperty _MetaDataProperty in _metadata.Properties)
				{
					switch(_MetaDataProperty.Name)
					{
						case "displayName":
						case "purportedSearch":
						case "adminDescription":
						case "msExchPurportedSearchUI":
							_child.Properties[_MetaDataProperty.Name].Value = _MetaDataProperty.Value;
							break;
					}
				}
				
				_child.CommitChanges();
				_child.Close();
				_parent.Close();
			}
			catch (Exception e)
			{
				// Any failure in the lookup, the attribute writes or the commit is rethrown
				// wrapped together with the Href.
				throw new RestorerCreateDirectoryException("Failed to create AddressList", _metadata.Href, e);
			}
		}

		public void Init(string backupPath, Metadata metadata, Session session)
		{
			_session = session;
			_metadata = metadata;
			this._BackupPath = backupPath;
		}

		public bool DirectoryExist()
		{
			string path = string.Format( "LDAP://{0},{1}", this._metadata.Href , this._session.AdressListStorePath.Substring(7) );
			
			// Do a simple exist check, we will do a better check in CreateDirectory
			return DirectoryEntry.Exists(path);
		}
		
		public void CreateDirectory()	
		{
			string _childName = "";
			string _parentDN = "";

			try
			{
				if (_metadata.Href.IndexOf(",") > 0)
				{
					_childName = _metadata.Href.Substring(0, _metadata.Href.IndexOf (","));
					_parentDN = _metadata.Href.Substring( _metadata.Href.IndexOf (",")+1);
					_parentDN = "LDAP://" + _parentDN + "," + _session.AdressListStorePath.Substring(7);
				}
				else
				{
					_childName = _metadata.Href;
					_parentDN = _session.AdressListStorePath;
				}	

				System.DirectoryServices.DirectoryEntry _parent = new DirectoryEntry(_parentDN, _session.User, _session.Password);
				// Unlike Restore, this creates the child as a new addressBookContainer, and the
				// list of copied attributes also includes systemFlags.
				DirectoryEntry _child = _parent.Children.Add(_childName, "addressBookContainer");
				
				foreach(MetadataProperty _MetaDataProperty in _metadata.Properties)
				{
						switch(_MetaDataProperty.Name)
					{
						case "displayName":
						case "purportedSearch":
						case "adminDescription":
						case "systemFlags":
						case "msExchPurportedSearchUI":
							_child.Properties[_MetaDataProperty.Name].Value = _MetaDataProperty.Value;
							break;
					}
				}
				
				// Nothing reaches the directory until CommitChanges. Any failure before this point
				// leaves the new entry uncreated.
				_child.CommitChanges();
				_child.Close();
				_parent.Close();		
			}
			catch (Exception e)
			{
				throw new RestorerCreateDirectoryException("Failed to create AddressList", _metadata.Href, e);
			}
		}
	

		public Metadata Metadata
		{
			get
			{
				return _metadata;
			}
		}
	}
}
