//----------------------------------------------------------------------
// Stand-in for the Exchange server's WebDAV SEARCH. It listens on the
// prefix given as its first argument, takes the room mailbox from the
// request path (/exchange/<mailbox>/...), and answers the SQL sent with
// the bookings of the data file given as its second argument: the WHERE
// clause is evaluated and ORDER BY applied, and a 207 multistatus holds
// the selected properties of each booking found. An unknown mailbox
// gets 404.
//----------------------------------------------------------------------

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace ExchangeStub
{
    internal class Program
    {
        private static XmlDocument          m_Data = new XmlDocument();

        private static void Main(string[] args)
        {
            HttpListener            listener = new HttpListener();
            HttpListenerContext     context;

            m_Data.Load(args[1]);
            listener.Prefixes.Add(args[0]);
            listener.Start();

            while (true)
            {
                context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// No credentials are checked and the HTTP method is not looked at, whereas Exchange asks
        /// for authentication before it answers a SEARCH.
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            string                  mailbox = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Split('/')[2]);
            XmlDocument             request = new XmlDocument();
            Query                   query;

            foreach (XmlElement box in m_Data.DocumentElement.ChildNodes)
            {
                if (box.GetAttribute("name") == mailbox)
                {
                    request.Load(context.Request.InputStream);
                    query = new Query(request.DocumentElement.InnerText);

                    context.Response.StatusCode = 207;
                    context.Response.ContentType = "text/xml";
                    using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream))
                    {
                        query.Write(writer, box.GetElementsByTagName("booking"));
                    }
                    return;
                }
            }

            context.Response.StatusCode = 404;
        }
    }

    //----------------------------------------------------------------------
    // Class: Query - SELECT ... FROM ... [WHERE ...] [ORDER BY ...] of the
    // WebDAV SEARCH, over the bookings' attributes named as the properties'
    // last part
    //----------------------------------------------------------------------

    internal class Query
    {
        private List<string>                m_Tokens = new List<string>();
        private int                         m_Position;
        private List<string>                m_Select = new List<string>();
        private Func<XmlElement, bool>      m_Where = booking => true;
        private string                      m_OrderBy;
        private bool                        m_Descending;

        public Query(string sql)
        {
            foreach (Match match in Regex.Matches(sql, "\"[^\"]*\"|'[^']*'|<=|>=|!=|<>|[=<>(),]|[^\\s()=<>!,'\"]+"))
            {
                m_Tokens.Add(match.Value);
            }

            Expect("SELECT");
            while (!Accept("FROM"))
            {
                if (!Accept(","))
                {
                    m_Select.Add(Next().Trim('"'));
                }
            }
            // The FROM scope is skipped, so the mailbox in the URL alone picks the bookings;
            // Exchange searches the folder that the scope names.
            while (m_Position < m_Tokens.Count && !Peek("WHERE") && !Peek("ORDER"))
            {
                m_Position++;
            }
            if (Accept("WHERE"))
            {
                m_Where = ParseOr();
            }
            if (Accept("ORDER"))
            {
                Expect("BY");
                m_OrderBy = Next();
                // Only one sort key is read, and any further keys are ignored; Exchange's ORDER BY
                // takes a comma-separated list.
                m_Descending = Accept("DESC");
            }
        }

        public void Write(XmlWriter writer, XmlNodeList bookings)
        {
            List<XmlElement>        found = new List<XmlElement>();
            int                     split;

            foreach (XmlElement booking in bookings)
            {
                if (m_Where(booking))
                {
                    found.Add(booking);
                }
            }
            if (m_OrderBy != null)
            {
                found.Sort((x, y) => (m_Descending ? -1 : 1) * Compare(Value(x, m_OrderBy), Value(y, m_OrderBy)));
            }

            writer.WriteStartElement("a", "multistatus", "DAV:");
            writer.WriteAttributeString("xmlns", "d", null, "urn:schemas:httpmail:");
            writer.WriteAttributeString("xmlns", "e", null, "urn:schemas:calendar:");
            foreach (XmlElement booking in found)
            {
                // Each response here lacks the href element that a WebDAV response carries with
                // the item's URL.
                writer.WriteStartElement("response", "DAV:");
                writer.WriteStartElement("propstat", "DAV:");
                writer.WriteElementString("status", "DAV:", "HTTP/1.1 200 OK");
                writer.WriteStartElement("prop", "DAV:");
                foreach (string property in m_Select)
                {
                    split = property.LastIndexOf(':') + 1;
                    // A missing attribute is written as an empty property under status 200; WebDAV
                    // lists properties it cannot find in a separate propstat with a 404 status.
                    writer.WriteElementString(property.Substring(split), property.Substring(0, split), booking.GetAttribute(property.Substring(split)));
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        // Parsing: OR binds loosest, then AND, then NOT, then a comparison.

        private Func<XmlElement, bool> ParseOr()
        {
            Func<XmlElement, bool>  left = ParseAnd();

            while (Accept("OR"))
            {
                Func<XmlElement, bool>  first = left, second = ParseAnd();
                left = booking => first(booking) || second(booking);
            }

            return left;
        }

        private Func<XmlElement, bool> ParseAnd()
        {
            Func<XmlElement, bool>  left = ParseNot();

            while (Accept("AND"))
            {
                Func<XmlElement, bool>  first = left, second = ParseNot();
                left = booking => first(booking) && second(booking);
            }

            return left;
        }

        private Func<XmlElement, bool> ParseNot()
        {
            Func<XmlElement, bool>  inner;

            if (Accept("NOT"))
            {
                inner = ParseNot();
                return booking => !inner(booking);
            }
            if (Accept("("))
            {
                inner = ParseOr();
                Expect(")");
                return inner;
            }

            string                  left = Next(), op = Next(), right = Next();
            Func<int, bool>         test;

            switch (op)
            {
                case "=":   test = order => order == 0; break;
                case "!=":
                case "<>":  test = order => order != 0; break;
                case "<":   test = order => order < 0; break;
                case "<=":  test = order => order <= 0; break;
                case ">":   test = order => order > 0; break;
                case ">=":  test = order => order >= 0; break;
                // LIKE, IS NULL and other operators that Exchange's SQL accepts end here in a
                // FormatException, which Main turns into a 400.
                default:    throw new FormatException("Unknown operator " + op);
            }

            return booking => test(Compare(Value(booking, left), Value(booking, right)));
        }

        // A quoted property gives the booking's value, a quoted or plain literal itself.

        private static string Value(XmlElement booking, string token)
        {
            if (token.StartsWith("\""))
            {
                return booking.GetAttribute(token.Substring(token.LastIndexOf(':') + 1).TrimEnd('"'));
            }
            return token.Trim('\'');
        }

        // Numbers compare as numbers, dates as dates (UTC), the rest as text.

        private static int Compare(string x, string y)
        {
            double                  number1, number2;
            DateTime                date1, date2;
            DateTimeStyles          utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;

            if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out number1) &&
                double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out number2))
            {
                return number1.CompareTo(number2);
            }
            if (DateTime.TryParse(x, CultureInfo.InvariantCulture, utc, out date1) &&
                DateTime.TryParse(y, CultureInfo.InvariantCulture, utc, out date2))
            {
                return date1.CompareTo(date2);
            }
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        private string Next()
        {
            if (m_Position >= m_Tokens.Count)
            {
                throw new FormatException("Unexpected end of the query");
            }
            return m_Tokens[m_Position++];
        }

        private bool Peek(string token)
        {
            return m_Position < m_Tokens.Count && string.Equals(m_Tokens[m_Position], token, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string token)
        {
            if (Peek(token))
            {
                m_Position++;
                return true;
            }
            return false;
        }

        private void Expect(string token)
        {
            if (!Accept(token))
            {
                throw new FormatException("Expected " + token);
            }
        }
    }
}
