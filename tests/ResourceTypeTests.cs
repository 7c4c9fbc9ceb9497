/*
 * Tests how Session.GetResourceTypeByPath sorts a store URL by the segment after the domain. One
 * name under MBX means a mailbox, deeper names mean a mailbox folder, public folders means a
 * public folder and adr means an address list. An unopened Session is enough for this.
 */
using System;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class ResourceTypeTests
	{
		[Fact]
		public void ClassifiesStoreUrls()
		{
			Session session = new Session();

			Assert.Equal("MailBox", session.GetResourceTypeByPath("file://./backofficestorage/example.com/MBX/alice/"));
			Assert.Equal("MailBoxFolder", session.GetResourceTypeByPath("file://./backofficestorage/example.com/MBX/alice/Inbox/"));
			Assert.Equal("PublicFolder", session.GetResourceTypeByPath("file://./backofficestorage/example.com/public folders/Marketing/"));
			Assert.Equal("AddressList", session.GetResourceTypeByPath("file://./backofficestorage/example.com/adr/All Users/"));
			// Without "/./" the type is decided by the text alone.
			Assert.Equal("MailBoxFolder", session.GetResourceTypeByPath("http://server/exchange/MBX/alice/Inbox"));
		}

		[Fact]
		public void RejectsOtherPaths()
		{
			Session session = new Session();

			// An empty path throws ArgumentNullException; a local store URL with no trailing
			// slash, nothing after the domain, or an unknown segment throws FormatException.
			Assert.Throws<ArgumentNullException>(() => session.GetResourceTypeByPath(""));
			Assert.Throws<FormatException>(() => session.GetResourceTypeByPath("file://./backofficestorage/example.com/MBX/alice"));
			Assert.Throws<FormatException>(() => session.GetResourceTypeByPath("file://./backofficestorage/example.com/"));
			Assert.Throws<FormatException>(() => session.GetResourceTypeByPath("file://./backofficestorage/example.com/other/alice/"));
		}
	}
}
