// Stand-in for Microsoft.ApplicationBlocks.ExceptionManagement: BaseApplicationException (the base of
// the library's exceptions) and ExceptionManager.SerializeToXml (an exception and its inner exceptions
// written as XML).
using System;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Xml;

namespace Microsoft.ApplicationBlocks.ExceptionManagement
{
	[Serializable]
	public class BaseApplicationException : ApplicationException
	{
		public BaseApplicationException() : base()
		{
		}

		public BaseApplicationException(string message) : base(message)
		{
		}

		public BaseApplicationException(string message, Exception inner) : base(message, inner)
		{
		}

		protected BaseApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	public class ExceptionManager
	{
		/// <summary>
		/// Writes the exception as &lt;ExceptionInformation&gt; holding the additional information (when
		/// given) as &lt;AdditionalInformation&gt; and the exception as &lt;Exception&gt;, with its inner
		/// exception nested in it as another &lt;Exception&gt;.
		/// </summary>
		public static XmlDocument SerializeToXml(Exception exception, NameValueCollection additionalInfo)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ExceptionInformation");
			doc.AppendChild(root);
			if (additionalInfo != null)
			{
				XmlElement info = doc.CreateElement("AdditionalInformation");
				foreach (string name in additionalInfo)
				{
					XmlElement property = doc.CreateElement("Property");
					property.SetAttribute("Name", name);
					property.SetAttribute("Value", additionalInfo[name]);
					info.AppendChild(property);
				}
				root.AppendChild(info);
			}
			XmlElement parent = root;
			for (Exception ex = exception; ex != null; ex = ex.InnerException)
			{
				XmlElement node = doc.CreateElement("Exception");
				node.SetAttribute("ExceptionType", ex.GetType().FullName);
				node.SetAttribute("Message", ex.Message);
				XmlElement stack = doc.CreateElement("StackTrace");
				stack.InnerText = ex.StackTrace == null ? "" : ex.StackTrace;
				node.AppendChild(stack);
				parent.AppendChild(node);
				parent = node;
			}
			return doc;
		}
	}
}
