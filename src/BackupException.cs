using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// BackupException are used to notify failures in the Backup component.
	/// </summary>
	/// <list type="bullet">
	/// <item xml:lang=""><term>ExceptionId</term><description>Should contain a unique Id</description></item>
	/// <item xml:lang=""><term>Source</term><description>Should contain the namespace and class name</description></item>
	/// </list>
	/// <note xml:lang="">The rest of the message can be String Format with substituted vars</note>
	public class BackupException : BaseApplicationException
	{
		/// <summary>
		/// Base for backup failures, built on the application block's exception base.
		/// </summary>
		public BackupException() : base()
		{
		}

		public BackupException(string message) : base(message)
		{
		}
	
		public BackupException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// Constructor for use when implementing deserialization
		/// </summary>
		protected BackupException(SerializationInfo info, StreamingContext context) : base(info, context) 
		{
		}
	}
}
