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
        internal static readonly string Host = System.Environment.GetEnvironmentVariable("LDAP_HOST");
        internal static readonly string Port = System.Environment.GetEnvironmentVariable("LDAP_PORT");
        internal static readonly string SslPort = System.Environment.GetEnvironmentVariable("LDAPS_PORT");
        internal const string Admin = "cn=admin,dc=example,dc=org";
        internal const string BaseDN = "dc=example,dc=org";

        private static readonly string[] People =
        {
            "NEW True PX_cn=Alice Smith; PX_mail=alice@example.org,a.smith@example.org; PX_uid=alice",
            "NEW True PX_cn=Bob Jones; PX_mail=bob@example.org; PX_uid=bob",
            "NEW True PX_cn=Carol White; PX_mail=carol@example.org; PX_uid=carol",
        };

        internal static InterfaceExecutionBase Ldap(string port, string mode, string password, params string[] key)
        {
            return Example.Program.Executor(new[] { "ldap", Host, port, mode, Admin, password, BaseDN, "(objectClass=inetOrgPerson)", "uid,cn,mail" }.Concat(key).ToArray());
        }

        internal static string[] Rows(InterfaceExecutionBase executor)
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
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void WithoutOneKeyMatchesByCnOverLdaps()
        {
            var reader = Ldap(SslPort, "ssl", "secret");
            Assert.Equal(3, Rows(reader).Count(r => r.StartsWith("NEW True PX_cn=")));
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void ReportsWhichProxiesOfTheBatchFailedToSave()
        {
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
            Assert.Empty(Rows(Ldap(Port, "plain", "wrong", "uid")));
            var reader = Ldap(Port, "plain", "secret", "uid");
            var target = reader.TargetMetaProxies.Single();
            reader.TargetMetaProxies = new MetaProxy[0];
            Assert.Empty(Rows(reader));
            reader.TargetMetaProxies = new[] { target, target };
            Assert.Empty(Rows(reader));
        }

        [Fact]
        public void ImportsEachPersonWithUidOnceOverLdaps()
        {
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
            Assert.Equal(expected, UBIK.Interface.Module.ActiveDirectory.LdapClient.Login($"{Host}:{SslPort}", BaseDN, Admin, "secret", "(uid={0})", username, password));
        }

        [Fact]
        public void FindsThePlugins()
        {
            var plugins = Example.Program.Plugins();
            Assert.Contains(plugins, p => (string)p["ID"] == "9E5AA2B2-4E8D-45EC-A290-F95020B66090" && (string)p["Name"] == "LDAPPlugin");
            Assert.Contains(plugins, p => (string)p["ID"] == "480F1FE6-594A-4F49-BCCE-EE247254426E" && (string)p["Name"] == "ADPlugin");
        }
    }
}
