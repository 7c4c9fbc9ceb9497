using System;
using System.Runtime.Serialization;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	///     Informs that there directory is expected to have been open, but it is closed instead
	/// </summary>
	public class DirectoryNotOpenException : BaseApplicationException
	{
		private string _directoryPath = "";

		public DirectoryNotOpenException():base(){}

		/// <summary>
		/// directoryPath is stored as given and returned by DirectoryPath.
		/// </summary>
		public DirectoryNotOpenException(string message, string directoryPath):base(message)
		{
			_directoryPath = directoryPath;
		}

		public DirectoryNotOpenException(string message, string directoryPath, Exception inner):base(message, inner)
		{
			_directoryPath = directoryPath;
		}

		/// <summary>
		/// The deserialization constructor does not restore _directoryPath, so DirectoryPath is
		/// empty after deserializing.
		/// </summary>
		protected DirectoryNotOpenException(SerializationInfo info, StreamingContext context):base(info, context){}

		public string DirectoryPath
		{
			get{ return _directoryPath; }
		}
	}
}
