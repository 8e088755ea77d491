/*
 * Integration tests that build executors through Example.Program.Executor against an LDAP server
 * found through LDAP_HOST, LDAP_PORT and LDAPS_PORT, run them and compare the updates as sorted
 * text rows. Running the same executor a second time and expecting nothing checks that proxies
 * saved in its environment are matched again rather than reported as new. Other cases cover a
 * refused bind, target lists of other than one meta proxy, duplicate keys in a batch,
 * LdapClient.Login and plug-in discovery.
 */
using System;
using System.Linq;
using UBIK.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the executors as the example sets them up, against the directory server that ldap/run
    /// starts from ldap/seed.ldif.
    /// </summary>
    public class LdapTests
    {
        /// <summary>
        /// Read once per test class; an unset variable is null and goes into the arguments as such.
        /// </summary>
        private static readonly string Host = System.Environment.GetEnvironmentVariable("LDAP_HOST");
        private static readonly string Port = System.Environment.GetEnvironmentVariable("LDAP_PORT");
        private static readonly string SslPort = System.Environment.GetEnvironmentVariable("LDAPS_PORT");
        private const string Admin = "cn=admin,dc=example,dc=org";
        private const string BaseDN = "dc=example,dc=org";
        /// <summary>
        /// The GUID of the group that the adgroup tests import.
        /// </summary>
        private const string Staff = "0a1b2c3d-0000-4000-8000-0000000000aa";

        /// <summary>
        /// Expected rows, already in sorted order: status, Successfull, then values by key; alice's
        /// two mail values show joined by a comma.
        /// </summary>
        private static readonly string[] People =
        {
            "NEW True PX_cn=Alice Smith; PX_mail=alice@example.org,a.smith@example.org; PX_uid=alice",
            "NEW True PX_cn=Bob Jones; PX_mail=bob@example.org; PX_uid=bob",
            "NEW True PX_cn=Carol White; PX_mail=carol@example.org; PX_uid=carol",
        };

        /// <summary>
        /// The optional key becomes the tenth argument; with none the reader gets no external key.
        /// </summary>
        private static InterfaceExecutionBase Ldap(string port, string mode, string password, params string[] key)
        {
            return Example.Program.Executor(new[] { "ldap", Host, port, mode, Admin, password, BaseDN, "(objectClass=inetOrgPerson)", "uid,cn,mail" }.Concat(key).ToArray());
        }

        /// <summary>
        /// Rows are sorted so the directory's result order does not matter; Cast throws if an
        /// update is not a ProxyUpdateInformation.
        /// </summary>
        private static string[] Rows(InterfaceExecutionBase executor)
        {
            return executor.Execute().Cast<ProxyUpdateInformation>()
                .Select(u => $"{u.Status} {u.Successfull} {string.Join("; ", u.Proxy.Values.Select(v => $"{v.Key}={v.Value}"))}")
                .OrderBy(r => r).ToArray();
        }

        [Fact]
        public void ImportsEachPersonOnceByItsExternalKey()
        {
            var reader = Ldap(Port, "plain", "secret", "uid");
            Assert.Equal(People, Rows(reader));
            // The second run on the same executor must report nothing, each person having been
            // saved by the first.
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void WithoutOneKeyMatchesByCnOverLdaps()
        {
            var reader = Ldap(SslPort, "ssl", "secret");
            // Without a key only the count of new, saved rows is checked, here 3.
            Assert.Equal(3, Rows(reader).Count(r => r.StartsWith("NEW True PX_cn=")));
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void ReportsWhichProxiesOfTheBatchFailedToSave()
        {
            // The attribute objectClass is also the key, and all three entries give
            // PX_objectClass=inetOrgPerson; the stub's Save refuses a proxy when another stored
            // proxy of the meta proxy has equal key values, so one row saves and two fail.
            var reader = Example.Program.Executor(new[] { "ldap", Host, Port, "plain", Admin, "secret", BaseDN, "(objectClass=inetOrgPerson)", "objectClass", "objectClass" });
            Assert.Equal(new[]
            {
                "NEW False PX_objectClass=inetOrgPerson",
                "NEW False PX_objectClass=inetOrgPerson",
                "NEW True PX_objectClass=inetOrgPerson",
            }, Rows(reader));
        }

        [Fact]
        public void WrongPasswordOrNotOneTargetGivesNothing()
        {
            // A refused bind must yield no updates at all.
            Assert.Empty(Rows(Ldap(Port, "plain", "wrong", "uid")));
            var reader = Ldap(Port, "plain", "secret", "uid");
            var target = reader.TargetMetaProxies.Single();
            // Zero target meta proxies, and below two of them, are each expected to give nothing.
            reader.TargetMetaProxies = new MetaProxy[0];
            Assert.Empty(Rows(reader));
            reader.TargetMetaProxies = new[] { target, target };
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void ImportsEachPersonWithUidOnceOverLdaps()
        {
            // The adldap command goes to the LDAPS port with an objectClass=person filter and must
            // give the same three rows as the ldap reader.
            var reader = Example.Program.Executor(new[] { "adldap", Host, SslPort, Admin, "secret", BaseDN, "(objectClass=person)", "uid,cn,mail" });
            Assert.Equal(People, Rows(reader));
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void ReportsNothingWhenTheBatchSaveFails()
        {
            // Two entries have the uid carol, so the second proxy with that key is not saved.
            Assert.Empty(Rows(Example.Program.Executor(new[] { "adldap", Host, SslPort, Admin, "secret", BaseDN, "(uid=carol)", "uid" })));
        }

        [Theory]
        [InlineData("alice", "alicepw", true)]
        [InlineData("alice", "wrong", false)]
        [InlineData("alice", "", false)]
        [InlineData("nobody", "alicepw", false)]
        [InlineData("*", "alicepw", false)]
        public void LoginBindsAsTheUserFound(string username, string password, bool expected)
        {
            // Arguments in the same order as the example's login command.
            Assert.Equal(expected, UBIK.Interface.Module.ActiveDirectory.LdapClient.Login($"{Host}:{SslPort}", BaseDN, Admin, "secret", "(uid={0})", username, password));
        }

        [Fact]
        public void ImportsTheGroupsMembersOnceByTheirDirectoryGuid()
        {
            var reader = Example.Program.Executor(new[] { "adgroup", $"{Host}:{Port}", Staff });
            // Sorting by Guid puts the entry ending in 01 first and the one ending in 02 second,
            // so the indexes below are fixed.
            var updates = reader.Execute().Cast<ProxyUpdateInformation>().OrderBy(u => u.Proxy.Guid).ToArray();
            Assert.Equal(new[] { Guid.Parse("0a1b2c3d-0000-4000-8000-000000000001"), Guid.Parse("0a1b2c3d-0000-4000-8000-000000000002") }, updates.Select(u => u.Proxy.Guid));
            Assert.All(updates, u => Assert.True(u.Status == ProxyImportStatus.NEW && u.Successfull));
            Assert.Equal(
                "PX_AD_ENABLED=False; PX_AD_GUID=0a1b2c3d-0000-4000-8000-000000000002; PX_DOMAINNAME=EXAMPLE; PX_LOGINNAME=bob; PX_MP_UA_0001=Bob; PX_MP_UA_0002=Jones; " +
                "PX_MP_UA_0005=bob@example.org; PX_NAME=Bob Jones; PX_NAMESPACE=CA.PI; PX_USE_DOMAIN_CREDENTIALS=True",
                string.Join("; ", updates[1].Proxy.Values.Select(v => $"{v.Key}={v.Value}")));
            // alice is enabled while bob, above, is expected as PX_AD_ENABLED=False.
            Assert.Equal(true, updates[0].Proxy.Values["PX_AD_ENABLED"]);
            Assert.Equal("alice", updates[0].Proxy.Values["PX_LOGINNAME"]);
            // A second run finds both members already saved and reports none.
            Assert.Empty(reader.Execute());
        }

        [Theory]
        [InlineData("", Staff)]
        [InlineData("127.0.0.1:1", Staff)]
        [InlineData(null, "0a1b2c3d-0000-4000-8000-0000000000ff")]
        public void WithoutADomainOrGroupToReachTheGroupImportGivesNothing(string server, string group)
        {
            // A null server is replaced by the configured host; an empty server, an unreachable
            // port and an unknown group GUID each must give an empty result rather than throw.
            Assert.Empty(Example.Program.Executor(new[] { "adgroup", server ?? $"{Host}:{Port}", group }).Execute());
        }

        [Fact]
        public void FindsThePlugins()
        {
            var plugins = Example.Program.Plugins();
            // Plug-ins are matched by their ID and Name metadata values.
            Assert.Contains(plugins, p => (string)p["ID"] == "9E5AA2B2-4E8D-45EC-A290-F95020B66090" && (string)p["Name"] == "LDAPPlugin");
            Assert.Contains(plugins, p => (string)p["ID"] == "480F1FE6-594A-4F49-BCCE-EE247254426E" && (string)p["Name"] == "ADPlugin");
        }
    }
}
