/*
 * Marks a denied-access failure as a serializable BaseApplicationException, passing each
 * constructor's message and inner exception unchanged to the base class.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace ExchangeBackup
{
	/// <summary>
	/// Information exception class
	/// </summary>
	[Serializable]
	public class AccessDeniedException : BaseApplicationException
  {
	  public AccessDeniedException():base(){}

    public AccessDeniedException(string message):base(message){}

    public AccessDeniedException(string message, Exception inner):base(message, inner){}

	  /// <summary>
	  /// Serialization calls this to rebuild the exception from stored data.
	  /// </summary>
	  protected AccessDeniedException(SerializationInfo info, StreamingContext context):base(info, context){}
  }
}
