/*
 * Carries the path of an item whose backup failed, and the exception that caused it, to
 * BackuperItemFailed handlers; both are fixed at construction.
 */
using System;

namespace ExchangeBackup
{
	/// <summary>
	/// Event argument for BackuperItemFailed event
	/// </summary>
	public class BackuperItemFailedEventArgs : EventArgs 
	{
		string _itemPath;
		Exception _ex;

		public BackuperItemFailedEventArgs(string itemPath, Exception ex) 
		{
			_itemPath  = itemPath;
			_ex  = ex;
		}

		public string ItemPath
		{
			get
			{
				return _itemPath;
			}
		}

		public Exception Exception
		{
			get
			{
				return _ex;
			}
		}
	}
}
