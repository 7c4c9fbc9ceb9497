using System.Collections;

namespace ExchangeBackup
{
	/// <summary>
	/// Summary description for Directories.
	/// </summary>
	public interface IDirectories : IEnumerable
	{
		/// <summary>
		/// Finds a child directory by its path.
		/// </summary>
		IDirectory this[string path] {get;}
		IDirectory Parent {get;}
	}
}
