/*
 * Directory resource keyed by its directory Guid, carrying a name, a display name and calendar
 * entries attached by ResourceFactory; it sorts and prints by display name.
 */
using System;
using System.Collections.Generic;

namespace ExchangeProbe.Entities
{
    public class Resource : CachedEntity<Guid>, IComparable<Resource>
	{
        private string						  m_Name;
        private string                        m_DisplayName;
		/// <summary>
		/// Starts as an empty list, so a resource that was never searched reports no entries.
		/// </summary>
		private List<CalendarEntry>			  m_CalendarEntries = new List<CalendarEntry>();

		internal Resource(Guid guid, string name, string displayName) :
						base(guid)
		{
            m_Name = name;
            m_DisplayName = displayName;
		}

        public string Name
        {
            get { return m_Name; }
        }

        public string DisplayName
        {
            get { return m_DisplayName; }
        }

		public List<CalendarEntry> CalendarEntries
		{
			get { return m_CalendarEntries; }
			internal set { m_CalendarEntries = value; }
		}

		public string SearchURI
		{
			// Concatenates the WebDAV_URL and WebDAV_Path settings, both required, and puts Name
			// in place of [resource]; a missing setting throws ConfigurationErrorsException.
			get { return (Settings<string>.GetValue("WebDAV_URL") + Settings<string>.GetValue("WebDAV_Path")).Replace("[resource]", m_Name); }
		}

		public override string ToString()
		{
			return DisplayName;
		}

        #region IComparable<Resource> Members

        /// <summary>
        /// Culture-sensitive comparison of display names; a null other throws.
        /// </summary>
        public int CompareTo(Resource other)
        {
            return this.DisplayName.CompareTo(other.DisplayName);
        }

        #endregion
    }
}
