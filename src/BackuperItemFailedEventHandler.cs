using System;

namespace ExchangeBackup
{
	/// <summary>
	/// Delegate signature to handle BackuperItemFailed event
	/// </summary>
	public delegate void BackuperItemFailedEventHandler(object sender, BackuperItemFailedEventArgs e); 
}
