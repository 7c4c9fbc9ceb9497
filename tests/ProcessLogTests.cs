/*
 * Tests that ProcessLog keeps its entries in order and writes them as /log/item elements with
 * message and item attributes. An Exception child is written only for entries that were given an
 * exception.
 */
using System;
using System.Xml;
using Xunit;

namespace ExchangeBackup.Tests
{
	public class ProcessLogTests
	{
		[Fact]
		public void SerializesEntriesWithTheirExceptions()
		{
			ProcessLog log = new ProcessLog();
			log.AddEntry("restored", "alice/Inbox", null);
			log.AddEntry("failed", "alice/Sent Items", new InvalidOperationException("store went away", new TimeoutException("no answer")));

			XmlDocument doc = log.SerializeToXml();

			Assert.Equal(2, log.Count);
			XmlNodeList items = doc.SelectNodes("/log/item");
			Assert.Equal(2, items.Count);
			Assert.Equal("alice/Inbox", items[0].Attributes["item"].Value);
			Assert.Null(items[0].SelectSingleNode("Exception"));
			Assert.Equal("failed", items[1].Attributes["message"].Value);
			// The serialized exception text holds the inner exception's message as well as the
			// outer one's.
			string exception = items[1].SelectSingleNode("Exception").InnerXml;
			Assert.Contains("store went away", exception);
			Assert.Contains("no answer", exception);
		}
	}
}
