// A stand-in for System.DirectoryServices, whose package throws PlatformNotSupportedException on
// Linux: only what LdapClient.Login calls, handed on to System.DirectoryServices.Protocols.
using System;
using System.DirectoryServices.Protocols;
using System.Net;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        SecureSocketsLayer = 2,
    }

    public enum SearchScope
    {
        Base,
        OneLevel,
        Subtree,
    }

    /// <summary>
    /// An entry named by a path LDAP://SERVER/BASEDN, SERVER being a host or host:port.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        internal string Server { get; private set; }
        internal string BaseDN { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }
        internal AuthenticationTypes AuthenticationType { get; private set; }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            var serverAndBase = path.Substring("LDAP://".Length).Split('/', 2);
            Server = serverAndBase[0];
            BaseDN = serverAndBase.Length > 1 ? serverAndBase[1] : "";
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        public void Dispose()
        {
        }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry _entry;

        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public string Filter { get; set; } = "(objectClass=*)";

        public DirectorySearcher(DirectoryEntry entry)
        {
            _entry = entry;
        }

        /// <summary>
        /// Binds simply as the entry's user, so a refused bind throws, then returns the first entry
        /// that the search finds, or null.
        /// </summary>
        public SearchResult FindOne()
        {
            using (var connection = new LdapConnection(new LdapDirectoryIdentifier(_entry.Server), new NetworkCredential(_entry.Username, _entry.Password), AuthType.Basic))
            {
                connection.SessionOptions.ProtocolVersion = 3;
                connection.SessionOptions.SecureSocketLayer = _entry.AuthenticationType.HasFlag(AuthenticationTypes.SecureSocketsLayer);
                connection.Bind();
                var request = new SearchRequest(_entry.BaseDN, Filter, (System.DirectoryServices.Protocols.SearchScope)SearchScope, "1.1");
                var response = (SearchResponse)connection.SendRequest(request);
                return response.Entries.Count == 0 ? null : new SearchResult("LDAP://" + _entry.Server + "/" + response.Entries[0].DistinguishedName);
            }
        }
    }

    public class SearchResult
    {
        public string Path { get; private set; }

        internal SearchResult(string path)
        {
            Path = path;
        }
    }
}
