using System;
using System.Runtime.Serialization;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	public class RestorerCreateDirectoryException : BaseApplicationException
	{
		private string _itemPath = "";

		public RestorerCreateDirectoryException():base(){}

		/// <summary>
		/// itemPath is the item's path in the Outlook hierarchy, not a disk path.
		/// </summary>
		public RestorerCreateDirectoryException(string message, string itemPath):base(message)
		{
			_itemPath = itemPath;
		}

		public RestorerCreateDirectoryException(string message, string itemPath, Exception inner):base(message, inner)
		{
			_itemPath = itemPath;
		}

		/// <summary>
		/// The deserialization constructor does not restore _itemPath, so ItemPath is empty after
		/// deserializing.
		/// </summary>
		protected RestorerCreateDirectoryException(SerializationInfo info, StreamingContext context):base(info, context){}

		/// <summary>
		/// Returns the path to item in outlook hierarchy, and not the 
		/// physical path to the object on disk
		/// </summary>
		public string ItemPath
		{
			get{ return _itemPath; }
		}
	}
}
