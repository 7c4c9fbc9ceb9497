/*
 * Lists the address-book containers one level below a directory path, binding with the session's
 * user and password, and wraps each as an AddressList that gets this collection's parent.
 */
namespace ExchangeBackup
{
	using System.Collections;
	using System.DirectoryServices;

	//ADC：Address List Container地址簿
	public class AddressLists : IDirectories
	{
		private ArrayList	_items;
		private string		_path;
		private Session		_session;
		private IDirectory	_parent;
 
		public AddressLists(string path,Session session,IDirectory parent)
		{
			_path=path;_session=session;_parent=parent;
		}

		public IDirectory this[string path]
		{
			get 
			{
				return null;	
			}
		}

		public IDirectory Parent 
		{ 
			get			{ return _parent; } 
		} 

		public IEnumerator GetEnumerator()
		{
			// Each enumeration calls FillFolders, which builds a new list, so every foreach reads
			// the directory again.
			FillFolders();
			return _items.GetEnumerator();
		}
		
		private void FillFolders()
		{	
			_items=new ArrayList();
			DirectoryEntry de=new DirectoryEntry(_path,_session.User,_session.Password,AuthenticationTypes.Secure);
			foreach(DirectoryEntry child in de.Children)
			{
				// Only children of schema class addressBookContainer are kept; other child objects
				// are skipped.
				if("addressBookContainer"==child.SchemaClassName)
					_items.Add(new AddressList(child.Path,_session,_parent));
			}
			de.Close();
		}
	}
}
