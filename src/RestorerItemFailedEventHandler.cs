using System;

namespace ExchangeBackup
{
	/// <summary>
	/// Delegate signature to handle RestoreItemFailed event 
	/// </summary>
	public delegate void RestorerItemFailedEventHandler(object sender, RestorerItemFailedEventArgs e); 
}
