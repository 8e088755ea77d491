/*
 * Opens one LDAP connection per instance and binds it in the constructor, using the caller's
 * authentication type and SSL flag with protocol version 3. A failed bind is logged, the
 * connection is disposed and the exception is rethrown, so no unbound instance is handed out.
 * Search runs subtree queries and returns one dictionary per entry, holding the requested
 * attributes with comma-joined values.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Reflection;
using UBIK.Kernel;

namespace UBIK.Interface.Module.LDAP
{
    internal class LDAPClient : IDisposable
    {
        protected LdapConnection Connection { get; private set; }

        public LDAPClient(string username, string password, string url, int port, TimeSpan timeout, AuthType auth, bool ssl = true)
        {
            try
            {
                var credentials = new NetworkCredential(username, password);
                var identifier = new LdapDirectoryIdentifier(url, port);
                Connection = new LdapConnection(identifier, credentials)
                {
                    AuthType = auth,
                    Timeout = timeout,
                };
                Connection.SessionOptions.ProtocolVersion = 3;
                Connection.SessionOptions.SecureSocketLayer = ssl;

                Connection.Bind();
            }
            catch (Exception e)
            {
                UBIKKernel.LogException(LogCodes.EXC_LDAP_CLIENT, this, e);
                // Connection is still null if the failure came before it was assigned, hence the
                // null check.
                Connection?.Dispose();
                throw e;
            }
        }

        public List<Dictionary<string, string>> Search(string baseDn, string ldapFilter, string[] attributes)
        {
            // The attribute list in the request is null; the attributes array only filters what is
            // copied out of each entry below.
            var searchRequest = new SearchRequest(baseDn, ldapFilter, SearchScope.Subtree, null);
            var searchResponse = (SearchResponse)Connection.SendRequest(searchRequest);
            var result = new List<Dictionary<string, string>>();

            foreach (SearchResultEntry entry in searchResponse.Entries)
            {
                var response = new Dictionary<string, string>();
                foreach (string attribute in attributes)
                {
                    // An entry without attributes logs once per requested attribute and still adds
                    // an empty dictionary.
                    if (entry.Attributes == null || entry.Attributes.Count < 1)
                    {
                        UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), LogCodes.DBG_LDAP_CLIENT, $"No attributes for ldap user: {entry.DistinguishedName}", this);
                    }
                    else if (entry.Attributes.Contains(attribute))
                    {
                        // For example, values "a" and "b" are stored as "a,b" under the requested
                        // attribute name.
                        response[attribute] = string.Join(",", entry.Attributes[attribute].GetValues(typeof(string)));
                    }
                }
                result.Add(response);
            }

            return result;
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
