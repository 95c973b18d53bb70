//----------------------------------------------------------------------
// Stand-in for System.DirectoryServices off Windows, with only the members
// that ExchangeProbe calls. The LDAP work is handed on to
// Novell.Directory.Ldap, Mono's own LDAP client. Its bind is a simple
// bind whatever the authentication type, as slapd here has no Kerberos.
//----------------------------------------------------------------------

using System.Collections.Generic;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        Secure = 1
    }

    public class DirectoryEntry
    {
        private LdapEntry               m_Entry;

        public DirectoryEntry()
        {
        }

        internal DirectoryEntry(LdapEntry entry)
        {
            m_Entry = entry;
        }

        public AuthenticationTypes AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Guid and Properties read the LdapEntry held, which only a search or RefreshCache sets;
        /// the real class binds on first access, but here an entry built with the public
        /// constructor throws until RefreshCache is called.
        /// </summary>
        public Guid Guid
        {
            get { return new Guid((byte[])(Array)m_Entry.getAttribute("objectGUID").ByteValue); }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(m_Entry); }
        }

        internal List<LdapEntry> Search(int scope, string filter)
        {
            Uri                 uri = new Uri(Path);
            LdapConnection      connection = new LdapConnection();
            List<LdapEntry>     entries = new List<LdapEntry>();
            LdapSearchResults   results;

            connection.Connect(uri.Host, uri.Port);
            if (Username != null)
            {
                connection.Bind(Username, Password);
            }

            results = connection.Search(Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')), scope, filter ?? "(objectClass=*)", null, false);
            while (results.hasMore())
            {
                entries.Add(results.next());
            }
            connection.Disconnect();

            return entries;
        }

        public void RefreshCache()
        {
            m_Entry = Search(LdapConnection.SCOPE_BASE, null)[0];
        }
    }

    public class PropertyCollection
    {
        private LdapEntry               m_Entry;

        internal PropertyCollection(LdapEntry entry)
        {
            m_Entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(m_Entry.getAttribute(propertyName)); }
        }
    }

    public class PropertyValueCollection
    {
        private LdapAttribute           m_Attribute;

        internal PropertyValueCollection(LdapAttribute attribute)
        {
            m_Attribute = attribute;
        }

        public object Value
        {
            // This gives only the first value, as a string; the real class gives an object[] for
            // several values and a byte[] for binary ones.
            get { return m_Attribute == null ? null : m_Attribute.StringValue; }
        }
    }

    public class DirectorySearcher
    {
        private DirectoryEntry          m_SearchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            m_SearchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchResultCollection FindAll()
        {
            SearchResultCollection      results = new SearchResultCollection();

            foreach (LdapEntry entry in m_SearchRoot.Search(LdapConnection.SCOPE_SUB, Filter))
            {
                results.Add(new SearchResult(new DirectoryEntry(entry)));
            }

            return results;
        }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private DirectoryEntry          m_Entry;

        internal SearchResult(DirectoryEntry entry)
        {
            m_Entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return m_Entry;
        }
    }
}
