/*
 * Collects restore outcomes in memory in the order AddEntry receives them, each a message, an item
 * path and an optional exception. SerializeToXml turns the list into a <log> document with one
 * <item> element per entry, and Count reports how many entries are held.
 */
namespace ExchangeBackup
{
	using System.Collections;
	using System.Xml;
	using Microsoft.ApplicationBlocks.ExceptionManagement;

	public class ProcessLog
	{
		private ArrayList _logList;
		public ProcessLog()
		{
			_logList = new ArrayList();
		}

		public void AddEntry(string message, string path, System.Exception ex)
		{
			ProcessEntry entr = new ProcessEntry();
			entr.message = message;
			entr.path = path;
			entr.ex = ex;
			
			_logList.Add(entr);
		}
		
		public XmlDocument SerializeToXml()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<log></log>");

			foreach(ProcessEntry entr in _logList)
			{
				XmlNode node = doc.CreateElement("item");

				// The attribute named "item" carries the entry's path; it is not a nested element.
				XmlAttribute attr = doc.CreateAttribute("item");
				attr.Value = entr.path;
				node.Attributes.Append(attr);

				attr = doc.CreateAttribute("message");
				attr.Value = entr.message;
				node.Attributes.Append(attr);

				if(null != entr.ex)
				{
					// Only the children of the serialized exception's root element are copied, so
					// they sit directly under this entry's own <Exception> element.
					XmlDocument docX = ExceptionManager.SerializeToXml(entr.ex, null);
					XmlNode nodeException = doc.CreateElement("Exception");
					nodeException.InnerXml = docX.DocumentElement.InnerXml;
					node.AppendChild(nodeException);
				}
				doc.DocumentElement.AppendChild(node);
			}
			return doc;
		}
		public int Count
		{
			get
			{
				return _logList.Count;
			}
		}
		struct ProcessEntry
		{
			public string message;
			public string path;
			public System.Exception ex;
		}
	}
}
