/*
 * Tests Session.Open against the sample domain. A successful open sets IsOpened, HomeMDB and the
 * address list path. Missing arguments throw ArgumentNullException, and failed connections throw
 * LogonException with a SessionError naming which store failed. The tests also check which ADODB
 * connection the session hands out for a user or a store URL.
 */
using System;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class LogonTests
	{
		[Fact]
		public void OpensOnTheSampleDomain()
		{
			Session session = TestEnvironment.OpenFresh();

			Assert.True(session.IsOpened);
			Assert.NotNull(session.HomeMDB);
			Assert.StartsWith("LDAP://CN=Address Lists Container,", session.AdressListStorePath);
		}

		[Fact]
		public void RefusesMissingCredentials()
		{
			Session session = new Session();

			// Both the user and the second domain argument are checked for null, and the session
			// stays unopened in both cases.
			Assert.Throws<ArgumentNullException>(() => session.Open("example.com", "example.com", null, "x"));
			Assert.Throws<ArgumentNullException>(() => session.Open("example.com", null, "administrator", "x"));
			Assert.False(session.IsOpened);
		}

		[Fact]
		public void WrongPasswordIsALogonError()
		{
			// OpenFresh only resets the sample store here; the failing logon uses a separate,
			// unopened session.
			TestEnvironment.OpenFresh();
			Session session = new Session();

			Assert.Throws<LogonException>(() => session.Open("example.com", "example.com", "administrator", "wrong"));
			Assert.False(session.IsOpened);
			Assert.StartsWith("Failed to connect to Exchange Server (Mailboxes)", session.SessionError);
		}

		[Fact]
		public void MissingPublicStoreIsALogonError()
		{
			TestEnvironment.OpenFresh();
			Session session = new Session();

			// A first domain without a public store fails on the public folder connection, after
			// the mailbox side gave no error.
			Assert.Throws<LogonException>(() => session.Open("other.example.com", "example.com", "administrator", "Secret1"));
			Assert.StartsWith("Failed to connect to Exchange Server (public folder)", session.SessionError);
		}

		[Fact]
		public void HandsOutStoreConnections()
		{
			Session session = TestEnvironment.OpenFresh();

			ADODB.Connection mailbox = session.MailBoxConnection("alice");
			// A file URL under MBX gets an opened connection, a URL under public folders gets the
			// session's own PublicFolderConnection object, and an http URL gets null.
			ADODB.Connection byUrl = session.GetConnectwion("file://./backofficestorage/example.com/MBX/alice/Inbox");
			ADODB.Connection publicFolders = session.GetConnectwion("file://./backofficestorage/example.com/public folders/Marketing");

			Assert.Equal((int)ADODB.ObjectStateEnum.adStateOpen, mailbox.State);
			Assert.Equal((int)ADODB.ObjectStateEnum.adStateOpen, byUrl.State);
			Assert.Same(session.PublicFolderConnection, publicFolders);
			Assert.Null(session.GetConnectwion("http://localhost/exchange/alice"));
		}
	}
}
