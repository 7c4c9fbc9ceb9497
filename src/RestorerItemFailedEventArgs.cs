/*
 * Event data that pairs an item path with an exception, both set once by the constructor and
 * exposed through read-only properties.
 */
using System;

namespace ExchangeBackup
{
	public class RestorerItemFailedEventArgs : EventArgs
	{
		private string _itemPath;
		private Exception _ex;

		public RestorerItemFailedEventArgs(string itemPath, Exception ex)
		{
			_itemPath = itemPath;
			_ex = ex;
		}

		public string ItemPath
		{
		    get { return _itemPath; }
		}

        public Exception Exception
        {
            get { return _ex; }
        }
	}
}
