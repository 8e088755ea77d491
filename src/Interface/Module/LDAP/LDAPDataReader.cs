/*
 * Imports LDAP entries into proxies of a single target meta proxy. Execute opens an LDAPClient
 * with the configured settings and runs the search. For each entry, WriteLDAPUserToProxy picks the
 * key attribute (the suffix of the meta proxy's single PX_ external key, or else cn), finds or
 * prepares the proxy, and copies each attribute into a PX_ property. Unsaved proxies are marked
 * NEW and saved in one batch, and each one is reported with Successfull taken from whether it was
 * saved. Errors are logged and not thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using UBIK.Interface.Scanner;
using UBIK.Kernel;

namespace UBIK.Interface.Module.LDAP
{
    public class LDAPDataReader : InterfaceExecutionBase, IInterfaceExecutor
    {
        /// <summary>
        /// Stripped in TryGetExternalPrimaryKeyName and added back in GetExternalPrimaryKey and
        /// GetPropertyName.
        /// </summary>
        private const string KEY_COLUMN_PREFIX = "PX_";
        /// <summary>
        /// Key attribute used when the meta proxy has no usable PX_ external key.
        /// </summary>
        private const string DEFAULT_CN_NAME = "cn";

        protected string UserName { get; private set; }
        protected string Password { get; private set; }
        protected string URL { get; private set; }
        protected int Port { get; private set; }
        protected TimeSpan TimeOut { get; private set; }
        protected string BaseDN { get; private set; }
        protected string LDAPFilter { get; private set; }
        protected string[] Attributes { get; private set; }
        protected AuthType Auth { get; private set; }
        protected bool SSL { get; private set; }

        /// <summary>
        /// auth defaults to Negotiate and ssl to true; values are only stored here and are used on
        /// each Execute.
        /// </summary>
        public LDAPDataReader(
            UBIKEnvironment environment,
            string username,
            string password,
            string url,
            int port,
            TimeSpan timeout,
            string baseDN,
            string ldapFilter,
            string[] attributes,
            AuthType auth = AuthType.Negotiate,
            bool ssl = true
            ) :
            base(environment)
        {
            UserName = username;
            Password = password;
            URL = url;
            Port = port;
            TimeOut = timeout;
            BaseDN = baseDN;
            LDAPFilter = ldapFilter;
            Attributes = attributes;
            Auth = auth;
            SSL = ssl;
        }

        /// <summary>
        /// No scanner is supplied; data arrives only through Execute.
        /// </summary>
        protected override IProxyScanner GetProxyScannerInstance(UBIK.Interface.MetaProxy metaProxy)
        {
            return null;
        }

        public override IList<ProxyUpdateInformationBase> Execute()
        {
            // ts stays null, so every import value is written with a null timestamp.
            DateTime? ts = null;
            UBIKClassList<UBIK.Interface.Proxy> changedProxies = new UBIKClassList<UBIK.Interface.Proxy>();
            List<ProxyUpdateInformationBase> retProxies = new List<ProxyUpdateInformationBase>();
            // Exactly one target meta proxy is required; otherwise an empty list is returned
            // without contacting the server.
            MetaProxy metaProxy = TargetMetaProxies != null && TargetMetaProxies.Count() == 1 ? TargetMetaProxies.First() : null;
            if (metaProxy != null)
            {
                try
                {
                    // A bind failure throws into the catch below; the connection is disposed when
                    // the try block ends.
                    using var ldapClient = new LDAPClient(UserName, Password, URL, Port, TimeOut, Auth, SSL);
                    var users = ldapClient.Search(BaseDN, LDAPFilter, Attributes);

                    foreach (var user in users)
                    {
                        var proxy = WriteLDAPUserToProxy(metaProxy, user, ts);
                        // Null proxies are skipped, and only proxies for which IsSaved reports
                        // false are collected; a status change that is not allowed marks the proxy
                        // FAILED.
                        if (proxy != null && !proxy.IsSaved())
                        {
                            var status = ProxyImportStatus.NEW;
                            proxy.ImportStatus = proxy.AllowStatusChange(status) ? status : ProxyImportStatus.FAILED;
                            changedProxies.Add(proxy);
                        }
                    }

                    // The batch result is not used; each proxy's IsSaved state after the save sets
                    // its Successfull flag instead.
                    changedProxies.SaveAllItems();
                    foreach (UBIK.Interface.Proxy proxy in changedProxies)
                    {
                        retProxies.Add(new ProxyUpdateInformation(proxy) { Status = proxy.ImportStatus, Successfull = proxy.IsSaved() });
                    }
                }
                catch (Exception e)
                {
                    // The caller receives the list as it stood when the error occurred.
                    UBIKKernel.LogException(LogCodes.EXC_LDAP_CLIENT, this, e);
                }
            }

            return retProxies;
        }

        /// <summary>
        /// Adds the prefix only when it is missing, so "cn" becomes "PX_cn" and "PX_cn" stays as it
        /// is; the cn argument is the key's value. Being virtual, it can be overridden in a derived
        /// reader.
        /// </summary>
        protected virtual IExternalPrimaryKey GetExternalPrimaryKey(string key, string cn)
        {
            var realKey = key;
            if (!realKey.StartsWith(KEY_COLUMN_PREFIX))
            {
                realKey = KEY_COLUMN_PREFIX + realKey;
            }
            return new ExternalPrimaryKey<string>(realKey, cn);
        }

        /// <summary>
        /// Always prefixes and turns hyphens into underscores, so "mail-alias" becomes
        /// "PX_mail_alias".
        /// </summary>
        protected string GetPropertyName(string key)
        {
            return $"{KEY_COLUMN_PREFIX}{key}".Replace("-", "_");
        }

        /// <summary>
        /// Succeeds only for exactly one external key named PX_ followed by at least one character;
        /// "PX_uid" gives "uid", while "PX_", another prefix, or several keys give false.
        /// </summary>
        private bool TryGetExternalPrimaryKeyName(MetaProxy metaProxy, out string keyName)
        {
            keyName = null;
            if (metaProxy != null)
            {
                UBIKClassList<MetaProperty> keys = metaProxy.ExternalPrimaryKeys();
                if (keys != null && keys.Count == 1)
                {
                    var key = keys[0].Name;
                    if (key.StartsWith(KEY_COLUMN_PREFIX))
                    {
                        keyName = key.Substring(KEY_COLUMN_PREFIX.Length);
                        return keyName.Length > 0;
                    }
                }
            }
            return false;
        }

        private Proxy WriteLDAPUserToProxy(MetaProxy metaProxy, Dictionary<string, string> data, DateTime? ts)
        {
            // The key name must match a requested attribute exactly, because the entry dictionary
            // uses the default case-sensitive comparer; a key PX_uid needs "uid" in the attributes
            // list.
            string extKey = "";
            if(!TryGetExternalPrimaryKeyName(metaProxy, out extKey))
            {
                extKey = DEFAULT_CN_NAME;
            }
            // Entries lacking the key attribute are skipped with null, whatever the key is named.
            if (!data.ContainsKey(extKey))
            {
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), LogCodes.DBG_LDAP_NO_CN, $"No CN!", this);
                return null;
            }
            ProxyManager proxyManager = Environment.GetProxyManager();
            if (proxyManager == null)
            {
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), LogCodes.DBG_LDAP_NO_PROXY_MNG, $"ProxyManager is null!", this);
                return null;
            }
            // The key name goes back through GetExternalPrimaryKey, so "uid" looks up PX_uid with
            // the entry's value.
            Proxy proxy = proxyManager.FindOrPrepareProxy(metaProxy, new IExternalPrimaryKey[] { GetExternalPrimaryKey(extKey, data[extKey]) });
            if (proxy != null)
            {
                foreach (var d in data)
                {
                    // For example, attribute "mail" sets PX_mail; a failure is logged as a warning
                    // and the loop goes on.
                    if (!proxy.TrySetImportValue<string>(GetPropertyName(d.Key), d.Value, ts))
                    {
                        UBIKKernel.LogWarning(MethodBase.GetCurrentMethod(), LogCodes.WRN_LDAP_PROPERTY, this, $"Failed to set import value {d.Key}");
                    }
                }
            }
            else
            {
                // Null is returned and Execute skips it.
                UBIKKernel.LogWarning(MethodBase.GetCurrentMethod(), LogCodes.WRN_PROXY_NULL, this, $"Proxy is null!");
            }

            return proxy;
        }
    }
}
