/*
 * Wraps a System.DirectoryServices.Protocols connection for reading entries, and offers a separate
 * static credential check built on System.DirectoryServices. The constructor binds at once over
 * SSL with LDAP version 3 and throws on failure, so every constructed instance has completed a
 * bind. Search then runs subtree queries over that connection and flattens each entry into a
 * dictionary of the requested attributes. Login does not use an instance: it first finds the
 * user's distinguished name with a service account, then binds again as that user to test the
 * password.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UBIK.Kernel;
using System.DirectoryServices.Protocols;
using System.Net;

namespace UBIK.Interface.Module.ActiveDirectory
{
    public class LdapClient : IDisposable
    {
        /// <summary>
        /// Created and bound in the constructor; owned by this instance and disposed with it.
        /// </summary>
        private LdapConnection _conn_ldap;

        public LdapClient(string username, string password, string url, int port, TimeSpan timeout, AuthType auth)
        {

            NetworkCredential credentials = new NetworkCredential(username, password);
            LdapDirectoryIdentifier identifier = new LdapDirectoryIdentifier(url, port);

            _conn_ldap = new LdapConnection(identifier, credentials, auth)
            {
                AuthType = AuthType.Basic,
                Timeout = timeout
            };
            // These options are set before Bind, so the bind itself runs over SSL with protocol
            // version 3.
            _conn_ldap.SessionOptions.SecureSocketLayer = true;
            _conn_ldap.SessionOptions.ProtocolVersion = 3;
            try
            {
                // On a failed bind the connection is disposed before rethrowing, because the
                // caller never receives an instance it could dispose.
                _conn_ldap.Bind();
            }
            catch
            {
                _conn_ldap.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _conn_ldap.Dispose();
        }

        /// <summary>
        /// The attributes array only filters what is copied out of each entry; the request itself
        /// passes a null attribute list.
        /// </summary>
        public List<Dictionary<string, string>> Search(string baseDn, string ldapFilter, string[] attributes)
        {

            SearchRequest searchRequest = new SearchRequest(baseDn, ldapFilter, SearchScope.Subtree, null);
            var searchResponse = (SearchResponse)_conn_ldap.SendRequest(searchRequest);

            var result = new List<Dictionary<string, string>>();

            // Each entry yields one dictionary, added even when empty, so the result has one
            // element per returned entry, in response order.
            foreach (SearchResultEntry entry in searchResponse.Entries)
            {
                var response = new Dictionary<string, string>();

                foreach (string attribute in attributes)
                {
                    // An entry without attributes logs once per requested attribute and ends up as
                    // an empty dictionary.
                    if (entry.Attributes == null || entry.Attributes.Count < 1)
                    {
                        UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103000, $"No attributes for ldap user: {entry.DistinguishedName}", this);
                    }
                    else if (entry.Attributes.Contains(attribute))
                    {
                        // Multiple values are joined with commas, so values "a" and "b" become
                        // "a,b"; the key keeps the requested attribute's spelling.
                        response[attribute] = string.Join(",", entry.Attributes[attribute].GetValues(typeof(string)));
                    }

                }
                result.Add(response);
            }

            return result;
        }

        /// <summary>
        /// Login user on LDAP server
        /// </summary>
        public static bool Login(string ldapUrl, string baseDn, string ldapUsername, string ldapPassword, string ldapFilter, string username, string password)
        {
            // Stays false on every path except a completed second search; any exception leaves it
            // false.
            bool authenticated = false;

            try
            {
                // Receives the user's path without the server prefix; stays empty when no entry
                // matches.
                string serveruser = "";
                using (System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + ldapUrl + "/" + baseDn, ldapUsername, ldapPassword, System.DirectoryServices.AuthenticationTypes.SecureSocketsLayer))
                {
                    // The username is escaped before filling the filter's {0} slot, so filter
                    // characters in it match literally; for example, "(uid={0})" with "a*" becomes
                    // "(uid=a\2a)".
                    System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(entry)
                    {
                        SearchScope = System.DirectoryServices.SearchScope.Subtree,
                        Filter = string.Format(ldapFilter, EscapeFilterValue(username))
                    };

                    System.DirectoryServices.SearchResult result = searcher.FindOne();

                    if (result != null)
                    {
                        serveruser = result.Path.Replace("LDAP://" + ldapUrl + "/", "");
                    }
                }

                // An unknown user or an empty password returns false before any bind as the user
                // is attempted.
                if (string.IsNullOrEmpty(serveruser) || string.IsNullOrEmpty(password))
                {
                    return false;
                }

                // Binds as the found user with the supplied password; wrong credentials make the
                // search below throw, which the catch turns into false.
                using (System.DirectoryServices.DirectoryEntry entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + ldapUrl + "/" + baseDn, serveruser, password, System.DirectoryServices.AuthenticationTypes.SecureSocketsLayer))
                {
                    System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(entry)
                    {
                        SearchScope = System.DirectoryServices.SearchScope.Subtree
                    };

                    System.DirectoryServices.SearchResult result = searcher.FindOne();

                    // Success depends only on the search finishing without an exception; whether
                    // the search found an entry is not checked.
                    authenticated = true;

                }
            }
            catch (Exception e)
            {
                // Logged with a null source, since the method is static.
                UBIKKernel.LogException(100000, null, e);
            }

            return authenticated;
        }

        /// <summary>
        /// Writes each LDAP filter special character as a backslash and two hex digits, so "a(b)"
        /// becomes "a\28b\29"; other characters are copied as they are, and null stays null.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
