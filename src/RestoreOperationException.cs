using System;
using System.Runtime.Serialization;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// Informs that the requested restore operation can not be performed on outlook item
	/// </summary>
	public class RestoreOperationException : BaseApplicationException
	{
        /// <summary>
        /// Each exception instance creates its own Session for the notification sent by the
        /// constructors.
        /// </summary>
        private Session sess = new Session();
		private string _itemPath = "";

		public RestoreOperationException():base(){}

		/// <summary>
		/// Constructing this exception sends restoreErrorNotify with the item path and message,
		/// even if it is never thrown.
		/// </summary>
		public RestoreOperationException(string message, string itemPath):base(message)
		{
			_itemPath = itemPath;
            sess.restoreErrorNotify(itemPath, message);
		}

		public RestoreOperationException(string message, string itemPath, Exception inner):base(message, inner)
		{
			_itemPath = itemPath;
            sess.restoreErrorNotify(itemPath, message);
		}

		/// <summary>
		/// The parameterless and deserialization constructors send no notification and leave
		/// ItemPath empty.
		/// </summary>
		protected RestoreOperationException(SerializationInfo info, StreamingContext context):base(info, context){}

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
