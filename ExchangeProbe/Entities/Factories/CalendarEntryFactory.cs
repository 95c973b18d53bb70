/*
 * Loads calendar entries for one Exchange resource over WebDAV. Each Search overload builds a
 * SQL-style query with UTC timestamps and hands it to a new WebDAVSearcher whose path has
 * [resource] replaced by ResourceName. GetEntries then turns the returned prop nodes into
 * CalendarEntry objects. ResourceName must be set before searching, and callers reuse one instance
 * by changing it between calls.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using ExchangeProbe.Searchers;

namespace ExchangeProbe.Entities.Factories
{
    public class CalendarEntryFactory : EntityFactory<CalendarEntry>
	{

        // Instance Variables

        private string          m_ExchangeServerURI;
        private string          m_ExchangeSearchPath;
        /// <summary>
        /// Substituted for [resource] in the search path on every search; it is settable so one
        /// factory can serve many resources in turn.
        /// </summary>
        private string          m_ResourceName;


        // Constructors

        public CalendarEntryFactory(string exchangeServerURI, string exchangeSearchPath)
        {
            m_ExchangeServerURI = exchangeServerURI;
            m_ExchangeSearchPath = exchangeSearchPath;
        }


        // Public members

        public string ExchangeServerURI
        {
            get { return m_ExchangeServerURI; }
        }

        public string ExchangeSearchPath
        {
            get { return m_ExchangeSearchPath; }
            set { m_ExchangeSearchPath = value; }
        }

        public string ResourceName
        {
            get { return m_ResourceName; }
            set { m_ResourceName = value; }
        }

        // Private members

		private List<CalendarEntry> GetEntries(ISearcher<XmlNode> searcher)
        {
            // Each node is a prop element whose status was 200 OK; a 404 from the server yields an
            // empty list here.
            List<XmlNode>           nodes = searcher.Search();
		    List<CalendarEntry>     results = new List<CalendarEntry>();

			string                  subject, description, organizer;
			DateTime                beginning, end;
			TimeInterval            timeInterval;
            CalendarEntry           calendarEntry;

            foreach (XmlNode   node in nodes)
            {
                // Child elements are looked up by their prefixed names as written in the response;
                // a missing one makes the indexer return null, and InnerText then throws.
                subject = node["d:subject"].InnerText;
                description = node["d:subject"].InnerText;
                organizer = node["d:fromname"].InnerText;

			    // Server values are read as UTC and converted to local time, the inverse of the
			    // ToUniversalTime applied when the query is built.
			    beginning = XmlConvert.ToDateTime(
                                    node["e:dtstart"].InnerText,
                                    XmlDateTimeSerializationMode.Utc).ToLocalTime();
			    end = XmlConvert.ToDateTime(
                                    node["e:dtend"].InnerText, 
                                    XmlDateTimeSerializationMode.Utc).ToLocalTime();

			    timeInterval = new TimeInterval(beginning, end);

                calendarEntry = new CalendarEntry(timeInterval, subject, description, organizer);
                results.Add(calendarEntry);
            }

			return results;
        }

        /// <summary>
        /// Unbounded search covering DateTime.MinValue through DateTime.MaxValue.
        /// </summary>
        public override List<CalendarEntry> Search()
        {
            return Search(DateTime.MinValue, DateTime.MaxValue);
        }

        public List<CalendarEntry> Search(DateTime beginning, DateTime end)
		{
			WebDAVSearcher          searcher = new WebDAVSearcher(ExchangeServerURI, ExchangeSearchPath.Replace("[resource]", ResourceName));
			string					begin, finish;

			// Converting to UTC and formatting with the invariant culture keeps the quoted literal
			// the same whatever the server's culture and time zone.
			begin = (new StringBuilder().Append("'")).
				 Append(beginning.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).
				 Append("'").ToString();
			finish = (new StringBuilder().Append("'")).
				 Append(end.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).
				 Append("'").ToString();

            // Comparison operators are written as &gt; and &lt; because the query is embedded in
            // an XML request body; bracketed names and [path] are expanded later by
            // WebDAVSearcher. The three OR branches match entries that start inside the window,
            // end inside it, or span it entirely. For example, a 09:00–10:00 entry against a
            // 09:30–11:00 window matches through the dtend branch. Rows with instancetype 1 and
            // cancelled meetings are excluded.
            searcher.SearchQuery = "SELECT [schemas:httpmail:fromname], [schemas:calendar:location], [schemas:httpmail:subject], [schemas:calendar:dtstart], [schemas:calendar:dtend], [schemas:calendar:instancetype], [schemas:calendar:meetingstatus] " +
				"FROM [path] " + 
				"WHERE NOT [schemas:calendar:instancetype] = 1 " +
				"AND ( [schemas:calendar:dtstart] &gt;= " + begin + " AND [schemas:calendar:dtstart] &lt;= " + finish +
				" OR [schemas:calendar:dtend] &gt;= " + begin + " AND [schemas:calendar:dtend] &lt;= " + finish +
				" OR [schemas:calendar:dtstart] &lt; " + begin + " AND [schemas:calendar:dtend] &gt; " + finish + " ) " +
		        "AND [schemas:calendar:meetingstatus] != 'CANCELLED' " +
                "ORDER BY [schemas:calendar:dtstart] ASC";

            return GetEntries(searcher);
		}

		/// <summary>
		/// Finds entries in progress at one instant: started at or before it and ending strictly
		/// after it. A 09:00–10:00 entry therefore matches at 09:59 but not at 10:00.
		/// </summary>
		public List<CalendarEntry> Search(DateTime dateTime)
		{
			WebDAVSearcher          searcher = new WebDAVSearcher(ExchangeServerURI, ExchangeSearchPath.Replace("[resource]", ResourceName));
            DateTime                utc = dateTime.ToUniversalTime();
            string					time;

			// Build the searching SQL query

			time = (new StringBuilder()).
				 Append("'").
				 Append(utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).
				 Append("'").ToString();

            // Unlike the range search, this query has no ORDER BY, so entries arrive in the
            // server's order.
            searcher.SearchQuery = "SELECT [schemas:httpmail:fromname], [schemas:calendar:location], [schemas:httpmail:subject], [schemas:calendar:dtstart], [schemas:calendar:dtend], [schemas:calendar:instancetype], [schemas:calendar:meetingstatus] " +
				"FROM [path] " + 
				"WHERE NOT [schemas:calendar:instancetype] = 1 " +
				"AND [schemas:calendar:dtstart] &lt;= " + time +
				" AND [schemas:calendar:dtend] &gt; " + time +
				" AND [schemas:calendar:meetingstatus] != 'CANCELLED'";

            return GetEntries(searcher);
		}
    }
}
