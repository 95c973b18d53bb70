/*
 * Finds resources in Active Directory with an LDAP filter and can attach their calendar entries.
 * Search turns each directory entry into a Resource and sorts the list by display name. The two
 * combining methods run Search, then make one WebDAV query per resource through a shared
 * CalendarEntryFactory. SearchCriteria is passed as the directory filter.
 */
using System;
using System.Web;
using System.DirectoryServices;
using System.Collections.Generic;
using ExchangeProbe.Searchers;

namespace ExchangeProbe.Entities.Factories
{
    public class ResourceFactory : EntityFactory<Resource>
    {
        // Instance Variables

        private string              m_LDAPServerName;
        private string              m_LDAPSearchPath;
        private string              m_SearchCriteria;

        // Constructors

	    public ResourceFactory(string ldapServerName, string ldapSearchPath)
        {
            m_LDAPServerName = ldapServerName;
            m_LDAPSearchPath = ldapSearchPath;
        }

        // Public members

        public string LDAPServerName
        {
            get { return m_LDAPServerName; }
        }

        public string LDAPSearchPath
        {
            get { return m_LDAPSearchPath; }
        }

        public string SearchCriteria
        {
            get { return m_SearchCriteria; }
            set { m_SearchCriteria = value; }
        }

        // Private members

        private string GetEntryPropertyValue(DirectoryEntry entry, string propertyName)
        {
		    PropertyValueCollection c = entry.Properties[propertyName];

		    if (c == null || c.Value == null)
		    {
			    HttpContext.Current.Trace.Warn("AD Entry", "Property '" + propertyName + "' of AD entry '" + entry.Guid.ToString() + "' doesn't exist.");
			    return string.Empty;
		    }

		    return c == null ? string.Empty : c.Value.ToString();
        }

        // Methods

		public override List<Resource> Search()
		{
		    List<Resource>      entries = new List<Resource>();

			Guid                guid;
			string              email, name;
			Resource            resource;
            ADSearcher          searcher = new ADSearcher(m_LDAPServerName, m_LDAPSearchPath);

            searcher.Filter = m_SearchCriteria;

            foreach (DirectoryEntry entry in searcher.Search())
            {
                if (entry != null)
                {
                    guid = entry.Guid;
                    // The mail attribute becomes the Resource's Name, which later replaces
                    // [resource] in WebDAV paths; displayName becomes its DisplayName.
                    email = GetEntryPropertyValue(entry, "mail");
                    name = GetEntryPropertyValue(entry, "displayName");
                    resource = new Resource(guid, email, name);

                    entries.Add(resource);
                }
            }

            // Sorting uses Resource.CompareTo, that is, by DisplayName.
            entries.Sort();

			return entries;
		}

		public List<Resource> SearchWithCalendarEntries(CalendarEntryFactory calendarEntryFactory, DateTime timeBeginning, DateTime timeEnd)
		{
		    List<Resource>    resources = Search();

			foreach (Resource resource in resources)
			{
                // The shared factory is changed for each resource and keeps the last name
                // afterwards; each resource costs one WebDAV request.
                calendarEntryFactory.ResourceName = resource.Name;
                resource.CalendarEntries = calendarEntryFactory.Search(timeBeginning, timeEnd);
			}

			return resources;
		}

		public List<Resource> GetStatus(CalendarEntryFactory calendarEntryFactory, DateTime dateTime)
		{
		    List<Resource>    resources = Search();

			foreach (Resource resource in resources)
			{
                calendarEntryFactory.ResourceName = resource.Name;
                // Attaches only the entries in progress at dateTime, so an empty list means no
                // non-cancelled entry covers that instant.
                resource.CalendarEntries = calendarEntryFactory.Search(dateTime);
            }

            return resources;
		}
    }
}
