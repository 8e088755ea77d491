// A stand-in for System.DirectoryServices.AccountManagement, whose package throws
// PlatformNotSupportedException on Linux: only the members that ADBaseExecutor and ADUser call,
// reading the directory through System.DirectoryServices.Protocols. It maps the directory thus:
// a context binds anonymously to the server host:port and searches below the root DSE's
// namingContexts; a principal is found by its entryUUID; a group's members are the entries that
// its member values name, a groupOfNames entry being a group and any other a user; a user's Guid is
// its entryUUID, Enabled is false when it has pwdAccountLockedTime, GivenName is givenName, Surname
// sn, MiddleName initials, DisplayName displayName, EmailAddress mail, and its Sid translates to
// DOMAIN\uid, DOMAIN being the first dc of the naming context in upper case.
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain,
    }

    public enum IdentityType
    {
        Guid,
    }

    public class PrincipalContext : IDisposable
    {
        private readonly LdapConnection _connection;

        internal string BaseDN { get; private set; }
        internal string Domain { get; private set; }

        /// <summary>
        /// Reads the root DSE at once, so an unreachable server throws here.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            _connection = new LdapConnection(new LdapDirectoryIdentifier(name), null, AuthType.Anonymous);
            _connection.SessionOptions.ProtocolVersion = 3;
            BaseDN = Principal.Value(Find("", Protocols.SearchScope.Base, "(objectClass=*)", "namingContexts"), "namingContexts");
            Domain = BaseDN.Split(',').Select(part => part.Trim()).First(part => part.StartsWith("dc=", StringComparison.OrdinalIgnoreCase)).Substring(3).ToUpperInvariant();
        }

        internal SearchResultEntry Find(string dn, Protocols.SearchScope scope, string filter, params string[] attributes)
        {
            var response = (SearchResponse)_connection.SendRequest(new SearchRequest(dn, filter, scope, attributes));
            return response.Entries.Count == 0 ? null : response.Entries[0];
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    public abstract class Principal
    {
        internal static readonly string[] ATTRIBUTES = { "objectClass", "member", "entryUUID", "uid", "givenName", "sn", "initials", "displayName", "mail", "pwdAccountLockedTime" };

        internal PrincipalContext Context { get; private set; }
        internal SearchResultEntry Entry { get; private set; }

        internal Principal(PrincipalContext context, SearchResultEntry entry)
        {
            Context = context;
            Entry = entry;
        }

        internal static string[] Values(SearchResultEntry entry, string attribute)
        {
            return entry.Attributes.Contains(attribute) ? (string[])entry.Attributes[attribute].GetValues(typeof(string)) : new string[0];
        }

        internal static string Value(SearchResultEntry entry, string attribute)
        {
            return Values(entry, attribute).FirstOrDefault();
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, SearchResultEntry entry) : base(context, entry)
        {
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var entry = context.Find(context.BaseDN, Protocols.SearchScope.Subtree, $"(entryUUID={System.Guid.Parse(identityValue)})", ATTRIBUTES);
            return entry == null ? null : new GroupPrincipal(context, entry);
        }

        /// <summary>
        /// The entries that the member values name; with recursive, a member group's own members
        /// stand in its place.
        /// </summary>
        public IEnumerable<Principal> GetMembers(bool recursive)
        {
            foreach (string dn in Values(Entry, "member"))
            {
                var entry = Context.Find(dn, Protocols.SearchScope.Base, "(objectClass=*)", ATTRIBUTES);
                if (!Values(entry, "objectClass").Contains("groupOfNames", StringComparer.OrdinalIgnoreCase))
                {
                    yield return new UserPrincipal(Context, entry);
                }
                else if (!recursive)
                {
                    yield return new GroupPrincipal(Context, entry);
                }
                else
                {
                    foreach (var member in new GroupPrincipal(Context, entry).GetMembers(true))
                    {
                        yield return member;
                    }
                }
            }
        }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal(PrincipalContext context, SearchResultEntry entry) : base(context, entry)
        {
        }

        public Guid? Guid { get { var uuid = Value(Entry, "entryUUID"); return uuid == null ? null : System.Guid.Parse(uuid); } }
        public bool? Enabled { get { return !Entry.Attributes.Contains("pwdAccountLockedTime"); } }
        public string GivenName { get { return Value(Entry, "givenName"); } }
        public string Surname { get { return Value(Entry, "sn"); } }
        public string MiddleName { get { return Value(Entry, "initials"); } }
        public string DisplayName { get { return Value(Entry, "displayName"); } }
        public string EmailAddress { get { return Value(Entry, "mail"); } }
        public PrincipalSid Sid { get { return new PrincipalSid(Context.Domain, Value(Entry, "uid")); } }
    }

    /// <summary>
    /// Stands in for the SecurityIdentifier of a user, which can't be translated on Linux.
    /// </summary>
    public class PrincipalSid
    {
        private readonly string _domain;
        private readonly string _login;

        internal PrincipalSid(string domain, string login)
        {
            _domain = domain;
            _login = login;
        }

        /// <summary>
        /// Only NTAccount is known: it gives DOMAIN\login.
        /// </summary>
        public string Translate(Type targetType)
        {
            if (targetType != typeof(NTAccount))
            {
                throw new NotSupportedException(targetType.Name);
            }
            return _domain + "\\" + _login;
        }
    }
}
