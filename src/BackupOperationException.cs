using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// BackupOperationException are used to notify failures in the Backup component.
	/// </summary>
	/// <list type="bullet">
	/// <item>ExceptionId should contain an unique Id</item>
	/// <item>Source should contain the namespace and class name</item> 
	/// <item>The rest of the BackupOperationMessage should contain context information</item>
	/// <item>Use String.Format to substitute vars in the message</item>
	/// </list>
	[Serializable]
	public class BackupOperationException : BaseApplicationException
	{
		/// <summary>
		/// Empty by default, so ItemPath is never null when no path is given.
		/// </summary>
		string _itemPath="";

		public BackupOperationException() : base()
		{
			
		}

		/// <summary>
		/// Keeps the path of the item being worked on for the handler to report.
		/// </summary>
		public BackupOperationException(string message, string itemPath) : base(message)
		{
			_itemPath = itemPath;
		}

		public BackupOperationException(string message, string itemPath, Exception inner) : base(message, inner)
		{
			_itemPath = itemPath;
		}

		/// <summary>
		/// Constructor for use when implementing deserialization
		/// </summary>
		protected BackupOperationException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
			_itemPath = info.GetString("ItemPath");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("ItemPath", _itemPath);
			base.GetObjectData(info, context);
		}

		public string ItemPath
		{
			get
			{
				return _itemPath;
			}
		}
	}
}
