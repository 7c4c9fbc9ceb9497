// Stand-in for System.DirectoryServices.AuthenticationTypes (ADSI bind flags). Every bind here is
// an LDAP simple bind, whatever the flag.
namespace System.DirectoryServices
{
	public enum AuthenticationTypes
	{
		None = 0,
		Secure = 1
	}
}
