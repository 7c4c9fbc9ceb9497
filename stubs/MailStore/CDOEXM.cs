// Stand-in for CDOEXM (CDO for Exchange Management): the mailbox interface that a directory user's
// NativeObject implements (see the ADSI stand-in).
namespace CDOEXM
{
	public interface IMailboxStore
	{
		void CreateMailbox(string HomeMDBURL);
	}
}
