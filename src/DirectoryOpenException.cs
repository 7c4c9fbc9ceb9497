/*
 * Signals that a directory could not be opened, carrying the directory path given at construction
 * along with the base exception's message and optional inner exception.
 */
using System;
using System.Runtime.Serialization;

using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	///     Informs that there directory could not be opened
	/// </summary>
	public class DirectoryOpenException : BaseApplicationException
	{
        private Session _session;
		/// <summary>
		/// Starts as an empty string, so DirectoryPath is not null when the parameterless or
		/// serialization constructor is used.
		/// </summary>
		private string _directoryPath = "";

		public DirectoryOpenException():base(){}

        /// <summary>
        /// The path is stored exactly as given, so null is kept as null.
        /// </summary>
        public DirectoryOpenException(string message, string directoryPath) : base(message)
        {
            _directoryPath = directoryPath;
        }

        public DirectoryOpenException(string message, string directoryPath, Exception inner) : base(message, inner)
        {
            _directoryPath = directoryPath;
        }

		protected DirectoryOpenException(SerializationInfo info, StreamingContext context):base(info, context){}

		public string DirectoryPath
		{
			get{ return _directoryPath; }
		}

        public Session Session
        {
            get { return _session; }
        }
	}
}
