/*
 * Reports an unsuccessful logon as a serializable BaseApplicationException, and each constructor
 * passes its message and inner exception straight to the base class.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	///     Informs of logon (using cdo session) unsuccessful
	/// </summary>
  [Serializable]
  public class LogonException : BaseApplicationException
  {
	  public LogonException():base(){}

    public LogonException(string message):base(message){}

    public LogonException(string message, Exception inner):base(message, inner){}

	  /// <summary>
	  /// Serialization uses this to restore an instance.
	  /// </summary>
	  protected LogonException(SerializationInfo info, StreamingContext context):base(info, context){}
  }
}
