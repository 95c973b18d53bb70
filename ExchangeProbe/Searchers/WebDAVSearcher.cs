/*
 * Sends a WebDAV SEARCH request to an Exchange server and returns the property blocks of
 * successful results. SearchQuery must be set before Search. GetFormattedQuery wraps it in a
 * searchrequest body, and GetDocument posts it to ExchangeURI plus ExchangeSearchPath with
 * configured or default credentials. Search then keeps only the prop elements whose status reads
 * 200 OK. A 404 reply is treated as an empty result rather than an error.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.Xml.XPath;
using System.Collections.Generic;

namespace ExchangeProbe.Searchers
{
    //----------------------------------------------------------------------
    // Class: WebDAVSearcher - .NET WebRequest used to send SEARCH requests
    // to Exchange Server
    //----------------------------------------------------------------------

    internal class WebDAVSearcher : ISearcher<XmlNode>
    {
        /// <summary>
        /// Compared by exact, case-sensitive equality with each status element's text.
        /// </summary>
        private const string                c_ResponseOK = @"HTTP/1.1 200 OK";

        private string                      m_ExchangeURI;
        private string                      m_ExchangeSearchPath;
        private string                      m_SearchQuery;

        
        // Constructors ---------------------------------------------------

        public WebDAVSearcher(string exchangeURI, string exchangeSearchPath)
        {
            m_ExchangeURI = exchangeURI;
            m_ExchangeSearchPath = exchangeSearchPath;
        }

        // Methods --------------------------------------------------------

        public string ExchangeURI
        {
            get { return m_ExchangeURI; }
        }

        public string ExchangeSearchPath
        {
            get { return m_ExchangeSearchPath; }
            set { m_ExchangeSearchPath = value; }
        }

        public string SearchQuery
        {
            get { return m_SearchQuery; }
            set { m_SearchQuery = value; }
        }

        public string FullPath
        {
            // Used both as the request URL and inside the query's scope clause, so the two always
            // agree.
            get { return m_ExchangeURI + m_ExchangeSearchPath; }
        }

        //----------------------------------------------------------------------
        // Method: GetFormattedQuery - format query to SQL ready for the SEARCH Request
        //----------------------------------------------------------------------

        private string GetFormattedQuery(string unformattedQuery)
        {
            // Only the [query] placeholder is in the template itself; [path] and the bracketed
            // property names arrive with the inserted query.
            string                  query = @"<?xml version=""1.0""?><g:searchrequest xmlns:g=""DAV:"" xmlns:m=""urn:schemas:mailheader:""><g:sql>[query]</g:sql></g:searchrequest>";
            StringBuilder			builder = new StringBuilder(query);

            // Order matters. The query and scope are substituted first, then every remaining [ and
            // ] becomes a quote mark, so [schemas:calendar:dtstart] turns into
            // "urn:schemas:calendar:dtstart". [path] must already be gone at that point or it
            // would become "urn:path".
            builder.Replace("[query]", unformattedQuery);
            // Shallow traversal limits the search to the folder at FullPath itself, not its
            // subfolders.
            builder.Replace("[path]", "Scope('SHALLOW TRAVERSAL OF \"" + FullPath + "\"')");
            builder.Replace("[", "\"urn:");
            builder.Replace("]", "\"");

            return builder.ToString();
        }

        //----------------------------------------------------------------------
        // Method: Search (also calls WebDAVSearcher.GetDocument)
        //----------------------------------------------------------------------

        public List<XmlNode> Search()
        {
            List<XmlNode>           nodes = new List<XmlNode>();
            XmlDocument             document = GetDocument();
			// The prefix a maps to DAV: only for the XPath lookup below. GetElementsByTagName
			// matches the literal name a:prop, so that lookup relies on the server using that
			// prefix.
			XmlNamespaceManager     manager = new XmlNamespaceManager(document.NameTable);
			manager.AddNamespace("a", "DAV:");

            XmlNodeList             propNodes = document.GetElementsByTagName("a:prop");
            XmlNode                 statusNode;

            foreach (XmlNode propNode in propNodes)
            {
                // The status element sits beside prop under the same parent, so it is found
                // through ParentNode.
                statusNode =  propNode.ParentNode.SelectSingleNode("a:status", manager);

                if ((null != statusNode) && (statusNode.InnerText == c_ResponseOK))
                {
                    nodes.Add(propNode);
                }
            }

            return nodes;
		}

        //----------------------------------------------------------------------
        // Method: GetDocument - Get query results in XML format
        //----------------------------------------------------------------------

        public XmlDocument GetDocument()
        {
            HttpWebRequest          http;
            string                  query;
            string                  userName;
            string                  password;
            CredentialCache         credential;
            XmlDocument             document = new XmlDocument();
	        Stream				    requestStream;
            Stream                  replyStream = null;
		    byte[]                  bytes;

            // With no resolver, the parser does not fetch external DTDs or entities referenced by
            // the response.
            document.XmlResolver = null;

            query = GetFormattedQuery(m_SearchQuery);

            // The body is sent as UTF-8, and its byte count, not its character count, becomes
            // ContentLength.
            bytes = Encoding.UTF8.GetBytes(query);

            http = (HttpWebRequest)WebRequest.Create(FullPath);

            userName = Settings<string>.GetValue("UserName", true);
            password = Settings<string>.GetValue("Password", true);

            // Explicit NTLM credentials, registered for the server's base URI, are used only when
            // a UserName setting exists; otherwise the process's default credentials are sent.
            if (userName != null)
            {
                credential = new CredentialCache();
                credential.Add(new Uri(m_ExchangeURI), "NTLM", new NetworkCredential(userName, password));

                http.Credentials = credential;
            }
            else
            {
                http.Credentials = CredentialCache.DefaultCredentials;
            }

            // SEARCH is the WebDAV method; ContentLength must be set before the request stream is
            // opened.
            http.Method = "SEARCH";
            http.ContentLength = bytes.Length;
            http.ContentType = "text/xml";

            requestStream = http.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length );
            requestStream.Close();

            HttpWebResponse         response = null;

            try
            {
                response = (HttpWebResponse)http.GetResponse();

                replyStream = response.GetResponseStream();
                document.Load(replyStream);
            }
            catch (WebException webEx)
            {
                // A 404 on the search path is swallowed and the still-empty document is returned,
                // which Search turns into an empty list. Any other web error, including a protocol
                // error without a response, is rethrown.
                if( WebExceptionStatus.ProtocolError != webEx.Status ||
                    (null == webEx.Response || HttpStatusCode.NotFound != ((HttpWebResponse)webEx.Response).StatusCode) )
                {
                    throw(webEx);
                }
                // The error response is closed here because it is never assigned to response and
                // so would not be closed in finally.
                webEx.Response.Close();
            }
            finally
            {
                // Runs whether loading succeeded or failed, closing the stream before the
                // response.
                if (null != replyStream)
                {
                    replyStream.Close();
                }
                if (null != response)
                {
                    response.Close();
                }
            }

            return document;
		}
    }
}
