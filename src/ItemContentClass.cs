/*
 * Names five kinds of store item as an enumeration.
 */
namespace ExchangeBackup
{
	public enum ItemContentClass
	{
		Appointment, // 0
		Message, // 1 
		Task, // 2
		Contact, // 3
		Note // 4

	}
}
