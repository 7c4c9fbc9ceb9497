/*
 * Reads and writes single MAPI properties on an Exchange store over WebDAV, using the credentials
 * given at construction. Both methods first map a store path containing "/MBX/" or "/public
 * folders/" onto a localhost exchange or public URL and reject any other path. GetResponseXml
 * sends a SEARCH for a group with a given display name and returns the property's inner XML,
 * retrying with a growing pause. SetResponseXml makes one PROPPATCH attempt that stores a base64
 * multi-valued binary value, and it fails when any status in a multistatus answer is not 200.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ExchangeBackup
{
	public class WebDavProp
	{
		/// <summary>
		/// Highest number of retries after the first attempt. With the one-second-per-attempt
		/// backoff in GetResponseXml, the pauses add up to 1+2+…+10 = 55 seconds before the last
		/// try.
		/// </summary>
		private const int maxAttemptCount = 10;
		ICredentials credentials;
		string mailBoxUri;

		public WebDavProp(string uri, ICredentials userCredentials)
		{
			mailBoxUri = uri;
			credentials = userCredentials;
		}

        // Makes a value safe to place inside a quoted SQL literal of the XML search request.
        private static string EscapeSqlLiteral(string value)
        {
            if (null == value) return value;
            // Single quotes are doubled for the SQL literal, and the result is then XML-escaped
            // because the SQL is element text. O'Brien becomes O''Brien, which Escape turns into
            // O&apos;&apos;Brien, and the server's XML parser reads that back as O''Brien.
            return System.Security.SecurityElement.Escape(value.Replace("'", "''"));
        }

        public string GetResponseXml(string displayName, string UriPath, string propName)
        {
            byte[] byteArray;

            HttpWebRequest req = null;
            Stream reqStream;
            Stream respStream;
            HttpWebResponse response;
            string requestAddr;

            string uriPath = UriPath;

            if (uriPath.IndexOf("/MBX/") > 0)
                uriPath = @"http://localhost/exchange/" + uriPath.Substring(uriPath.IndexOf("/MBX/") + 5);
            else if (uriPath.IndexOf("/public folders/") > 0)
                uriPath = "http://localhost/public/" + uriPath.Substring(uriPath.IndexOf("/public folders/") + 16);
            else
                throw new Exception("Bad Uri:" + uriPath);

            requestAddr = uriPath + "/" + displayName;

            int attemptCount = 0;
            // The search runs against the folder itself and matches only entries whose content
            // class is group and whose display name equals displayName.
            string searchXml = "<?xml version=\"1.0\"?>" +
                "<d:searchrequest xmlns:d=\"DAV:\">" +
                "<d:sql>SELECT \"http://schemas.microsoft.com/mapi/" + propName + "\" as " + propName +
                " FROM \"" + uriPath + "\"" +
                " WHERE \"DAV:contentclass\" = 'urn:content-classes:group'"+
                "  and \"DAV:displayname\" = '"+EscapeSqlLiteral(displayName)+"'"+
                "</d:sql>" +
                "</d:searchrequest>";

            while (true)
            {
                try
                {
                    if (attemptCount > 0)
                    {
                        // The backoff grows linearly: the second attempt waits 1 s, the third 2 s,
                        // and so on.
                        Thread.Sleep(attemptCount * 1000);
                    }
                    response = null;
                    req = null;
                    req = (HttpWebRequest)WebRequest.Create(uriPath);
                    req.Credentials = credentials;
                    req.Method = "SEARCH";
                    req.ContentType = "text/xml";
                    req.Headers.Add("Translate", "F");

                    // ContentLength must equal the UTF-8 byte count, which differs from the string
                    // length once the display name has non-ASCII characters.
                    byteArray = UTF8Encoding.UTF8.GetBytes(searchXml);
                    req.ContentLength = byteArray.Length;
                    reqStream = req.GetRequestStream();
                    reqStream.Write(byteArray, 0, byteArray.Length);
                    reqStream.Close();
                    reqStream = null;

                    response = (HttpWebResponse)req.GetResponse();

                    if (null != response)
                    {
                        respStream = response.GetResponseStream();
                        XmlDocument responseDoc = new XmlDocument();

                        responseDoc.Load(respStream);
                        respStream.Close();
                        response.Close();
                        response = null;
                        req = null;

                        // When the answer has no element named propName, Item(0) is null and
                        // reading InnerXml throws NullReferenceException. The handler below
                        // retries that case the same way as a null response.
                        return responseDoc.GetElementsByTagName(propName).Item(0).InnerXml;
                    }
                    else throw new NullReferenceException();
                }
                catch (WebException e)
                {
                    // Exceptions thrown inside this handler leave the method directly, because the
                    // later catch clauses of the same try do not see them. When there is no
                    // response, as after a connection failure, the original WebException is
                    // rethrown.
                    req.Abort();
                    HttpWebResponse errorResp = (HttpWebResponse)e.Response;

                    if (null == errorResp) throw e;
                    switch (errorResp.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: // Bad Request. Wrong message part? Try other one.
                            {
                                errorResp.Close();
                                // Only 400 Bad Request is retried; the loop then repeats after the
                                // backoff sleep.
                                attemptCount++;
                                if (attemptCount > maxAttemptCount)
                                    throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
                                break;
                            }
                        default:
                            throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
                    }
                }
                catch (NullReferenceException e)
                {
                    attemptCount++;
                    if (attemptCount > maxAttemptCount) throw e;
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
                }
            }
        }

		public void SetResponseXml(string  UriPath, string propName, string propValue)
		{
			byte[] byteArray;
			
			HttpWebRequest req = null;
			Stream reqStream;
			Stream respStream;
			HttpWebResponse response;
			string uriPath = UriPath;
			
			// Unlike GetResponseXml, the markers match here in any letter case.
			if (uriPath.ToUpper().IndexOf("/MBX/") > 0)
				uriPath = @"http://localhost/exchange/" + uriPath.Substring(uriPath.ToUpper().IndexOf("/MBX/") + 5);
			else if (uriPath.ToLower().IndexOf("/public folders/") > 0)
				uriPath = "http://localhost/public/" + uriPath.Substring(uriPath.ToLower().IndexOf("/public folders/") + 16);
			else
				throw new Exception("Bad Uri: " + uriPath);
		
			// The value is declared as mv.bin.base64, so propValue must already be base64 text for
			// a multi-valued binary property.
			string searchXml = "<?xml version=\"1.0\"?>" +
				"<a:propertyupdate " +
				"xmlns:a=\"DAV:\" " +
				"xmlns:d=\"http://schemas.microsoft.com/mapi/\" " +
				"xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/\" " +
				"xmlns:c=\"xml:\">" +
				"<a:set>" +
				"<a:prop>" +
				"<d:" + propName + " b:dt=\"mv.bin.base64\">" + propValue + "</d:" + propName + ">" +
				"</a:prop>" +
				"</a:set>" +
				"</a:propertyupdate>";
			
			// There is a single attempt here, with no retry loop.
			try
			{
				response = null;
				req = null;
				req = (HttpWebRequest)WebRequest.Create(uriPath);
				req.Credentials = credentials;
				req.Method = "PROPPATCH";
				req.ContentType = "text/xml";

				byteArray = UTF8Encoding.UTF8.GetBytes(searchXml);
				req.ContentLength = byteArray.Length;
				reqStream = req.GetRequestStream();
				reqStream.Write(byteArray, 0, byteArray.Length);
				reqStream.Close();
				reqStream = null;
			
				response = (HttpWebResponse)req.GetResponse();
				if (null == response) throw new NullReferenceException();
				// Error statuses have thrown already; a multistatus answer gives the result of the
				// update in its status elements, and one that is not 200 means it failed.
				if ((int)response.StatusCode == 207)
				{
					respStream = response.GetResponseStream();
					XmlDocument responseDoc = new XmlDocument();
				
					responseDoc.Load(respStream);
					respStream.Close();
					response.Close();
				
					// Each DAV:status text, such as "HTTP/1.1 200 OK", must contain " 200 "; one
					// other status fails the whole update, and the response body goes into the
					// message.
					foreach (XmlNode status in responseDoc.GetElementsByTagName("status", "DAV:"))
						if (status.InnerText.IndexOf(" 200 ") < 0)
							throw new Exception("Failed. update property. Uri " + uriPath + ". Property name " + propName + ". Property Value:" + propValue + ". Response Body: " + responseDoc.InnerXml);
				}
				// An unclosed response keeps its connection, and a few of them block every later
				// request to the server until they time out.
				response.Close();
			}
			catch (WebException e)
			{
				req.Abort();
				HttpWebResponse errorResp = (HttpWebResponse)e.Response;
				if (null == errorResp) throw e;
				switch (errorResp.StatusCode)
				{
					// A 400 answer is closed before wrapping, but it is reported as a failure just
					// like any other status.
					case HttpStatusCode.BadRequest: // Bad Request. Wrong message part? Try other one.
					{
						errorResp.Close();

						throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
					}
					default:
						throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
				}
			}
			catch (NullReferenceException e)
			{
				throw e;
			}
			catch(Exception e)
			{
				throw new Exception("Failed to get XML response. Uri " + uriPath + ". Request method " + req.Method, e);
			}
		}
	}
}
