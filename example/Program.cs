/*
 * Runs one command from the command line. "plugins" composes the plug-in assemblies beside the
 * program and prints each export's metadata. "login" passes its seven arguments to
 * LdapClient.Login and prints the result. Any other command goes to Executor, which picks a
 * reader, gives it a single target meta proxy and runs it; Main then prints one line per update.
 * The exit code is 0 for a command that matched and 2, after the usage text, for one that did not;
 * the tests call Executor and Plugins directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.DirectoryServices.Protocols;
using System.Linq;
using UBIK.Injection;
using UBIK.Interface;
using UBIK.Kernel;

namespace Example
{
    /// <summary>
    /// Does the host's part: composes the plug-ins, builds the environment with its one target
    /// meta proxy, runs an executor and prints what came back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keys printed for each plug-in, in this order, as key=value pairs separated by spaces.
        /// </summary>
        private static readonly string[] METADATA = { "ID", "Name", "Description", "Version", "MinimumKernelVersion", "MinimumDatabaseVersion", "Company", "Type" };

        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "plugins")
            {
                foreach (var metadata in Plugins())
                {
                    Console.WriteLine(string.Join(" ", METADATA.Select(key => $"{key}={metadata[key]}")));
                }
                return 0;
            }
            if (args.Length == 8 && args[0] == "login")
            {
                // Argument order is SERVER:PORT, BASEDN, BINDDN, PASSWORD, FILTER, USERNAME,
                // USERPASSWORD, as in the usage text.
                Console.WriteLine(UBIK.Interface.Module.ActiveDirectory.LdapClient.Login(args[1], args[2], args[3], args[4], args[5], args[6], args[7]));
                return 0;
            }
            // Executor gives null for an unknown verb or a wrong argument count, for example
            // "ldap" with eight arguments.
            var executor = Executor(args);
            if (executor == null)
            {
                Console.Error.WriteLine("usage: plugins | ldap HOST PORT ssl|plain BINDDN PASSWORD BASEDN FILTER ATTR,ATTR,... [KEYATTR]"
                    + " | adldap HOST PORT BINDDN PASSWORD BASEDN FILTER ATTR,ATTR,..."
                    + " | login SERVER:PORT BASEDN BINDDN PASSWORD FILTER USERNAME USERPASSWORD"
                    + " | adgroup SERVER:PORT GROUPGUID");
                return 2;
            }
            // The explicit element type makes foreach cast each ProxyUpdateInformationBase, so
            // another subclass would throw InvalidCastException here.
            foreach (ProxyUpdateInformation update in executor.Execute())
            {
                var values = update.Proxy.Values.Select(v => $"{v.Key}={v.Value}");
                Console.WriteLine($"{update.Status} {(update.Successfull ? "success" : "failure")} {update.Proxy.Guid} {string.Join("; ", values)}");
            }
            return 0;
        }

        /// <summary>
        /// The metadata of each IUbikPlugin export found in the plug-in assemblies beside this program.
        /// </summary>
        public static List<IDictionary<string, object>> Plugins()
        {
            var catalog = new AggregateCatalog(
                new DirectoryCatalog(AppContext.BaseDirectory, "Interface.Module.*.dll"),
                new DirectoryCatalog(AppContext.BaseDirectory, "Plugin.*.dll"));
            // ToList materializes the metadata before the container is disposed; the lazy Select
            // alone would be enumerated too late.
            using (var container = new CompositionContainer(catalog))
            {
                return container.GetExports<IUbikPlugin, IDictionary<string, object>>().Select(e => e.Metadata).ToList();
            }
        }

        /// <summary>
        /// The executor that the command line names, in a new environment whose one target meta
        /// proxy it writes to; null when the command is not known.
        /// </summary>
        public static InterfaceExecutionBase Executor(string[] args)
        {
            // Each call builds a fresh environment, so proxies saved by one executor are never
            // seen by another, while repeated Execute calls on one executor share its store.
            var environment = new UBIKEnvironment();
            var timeout = TimeSpan.FromSeconds(10);
            // Arguments: [1] host, [2] port, [3] ssl or plain, [4] bind DN, [5] password, [6] base
            // DN, [7] filter, [8] attribute list, optional [9] key attribute; int.Parse throws on
            // a non-numeric port.
            if (args.Length is 9 or 10 && args[0] == "ldap")
            {
                var attributes = args[8].Split(',');
                // Property names get a PX_ prefix with hyphens turned into underscores, e.g.
                // "given-name" gives "PX_given_name"; with nine arguments there is no key.
                var key = args.Length == 10 ? new[] { "PX_" + args[9].Replace("-", "_") } : new string[0];
                // Only the exact word "ssl" turns SSL on; any other value of args[3] connects
                // plain.
                var reader = new UBIK.Interface.Module.LDAP.LDAPDataReader(environment, args[4], args[5], args[1], int.Parse(args[2]), timeout, args[6], args[7], attributes, AuthType.Basic, args[3] == "ssl");
                return Target(reader, attributes.Select(a => "PX_" + a.Replace("-", "_")), key);
            }
            if (args.Length == 8 && args[0] == "adldap")
            {
                var attributes = args[7].Split(',');
                var reader = new UBIK.Interface.Module.ActiveDirectory.LDAPDataReader(environment, args[3], args[4], args[1], int.Parse(args[2]), timeout, args[5], args[6], attributes);
                // Unlike "ldap", hyphens are kept, and the key is always PX_uid even when uid is
                // not among the listed attributes.
                return Target(reader, attributes.Select(a => "PX_" + a), new[] { "PX_uid" });
            }
            if (args.Length == 3 && args[0] == "adgroup")
            {
                // A fixed property set for the group reader; args[1] is SERVER:PORT and args[2]
                // the group GUID.
                var properties = new[] { "PX_AD_GUID", "PX_AD_ENABLED", "PX_DOMAINNAME", "PX_LOGINNAME", "PX_NAME", "PX_USE_DOMAIN_CREDENTIALS", "PX_NAMESPACE", "PX_MP_UA_0001", "PX_MP_UA_0002", "PX_MP_UA_0005" };
                return Target(new UBIK.Plugin.ActiveDirectory.ADDataReader(environment, args[1], args[2]), properties, new string[0]);
            }
            return null;
        }

        private static InterfaceExecutionBase Target(InterfaceExecutionBase executor, IEnumerable<string> properties, IEnumerable<string> keys)
        {
            // Replaces any target list with a single meta proxy named TARGET, built on the
            // executor's own environment so its proxies land in that environment's store.
            executor.TargetMetaProxies = new[] { new MetaProxy(executor.Environment, "TARGET", properties, keys) };
            return executor;
        }
    }
}
