/*
 * Wraps DirectorySearcher to list Active Directory entries under a server and path. The
 * constructor binds the root entry, optionally with credentials from configuration. Filter is set
 * afterwards to choose the entries, and Search returns each found entry as a DirectoryEntry.
 */
using System.DirectoryServices;

using System.Collections.Generic;

using ExchangeProbe.Entities;

namespace ExchangeProbe.Searchers
{
    //----------------------------------------------------------------------
    // Class: ADSearcher - Search Active Directory for room name
    //----------------------------------------------------------------------
    internal class ADSearcher : ISearcher<DirectoryEntry>
    {
        private DirectorySearcher               m_Searcher;        

        //----------------------------------------------------------------------
        // Constructor 
        //----------------------------------------------------------------------

        public ADSearcher( string serverName, string searchPath )
        {
            DirectoryEntry  rootEntry = new DirectoryEntry();
            string          domain;
            string          userName;
            string          password;

            // settings of domain, userName and password have to be properly set in configuration file
 
            domain = Settings<string>.GetValue("Domain", true);
            userName = Settings<string>.GetValue("UserName", true);
            password = Settings<string>.GetValue("Password", true);

            if (userName != null)
            {
                // Secure makes the bind negotiate Windows authentication, with the logon name in
                // domain-backslash-user form.
                rootEntry.AuthenticationType = AuthenticationTypes.Secure;
                rootEntry.Username = domain + "\\" + userName;
                rootEntry.Password = password;
            }

            rootEntry.Path = serverName + searchPath;
            // Binds to the directory now, so a bad path or bad credentials fail in the constructor
            // rather than at the first search.
            rootEntry.RefreshCache();

            m_Searcher = new DirectorySearcher(rootEntry);

        }


        public string Filter
        {
            get { return m_Searcher.Filter; }
            set { m_Searcher.Filter = value; }
        }

        public List<DirectoryEntry> Search()
        {
            List<DirectoryEntry>    entries = new List<DirectoryEntry>();

            SearchResultCollection results = m_Searcher.FindAll();
            DirectoryEntry entry;

            foreach (SearchResult result in results)
            {
                entry = result.GetDirectoryEntry();

                if (null != entry)
                {
                    entries.Add(entry);
                }
            }
            // The result collection holds unmanaged resources and is disposed once the entries
            // have been taken from it; the returned DirectoryEntry objects stay usable.
            results.Dispose();

            return entries;
        }
    }
}
