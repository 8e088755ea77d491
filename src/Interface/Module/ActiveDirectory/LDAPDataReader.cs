/*
 * Imports directory entries into proxies of one target meta proxy. Execute opens an LdapClient
 * with the stored settings, reads each matching entry as a dictionary from attribute name to
 * value, and passes each dictionary to WriteLDAPUserToProxy. That method finds the proxy by its
 * PX_uid key or creates one, then copies every attribute into a property named PX_ plus the
 * attribute. Proxies that are not yet saved are marked NEW and saved in one batch, and one update
 * entry per proxy is returned only when that batch save succeeds. Exceptions are logged, not
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using UBIK.Interface.Scanner;
using UBIK.Kernel;

namespace UBIK.Interface.Module.ActiveDirectory
{
    /// <summary>
    /// Settings are fixed at construction and reused by each Execute call; no connection is kept
    /// between calls.
    /// </summary>
    public class LDAPDataReader : InterfaceExecutionBase, IInterfaceExecutor
    {
        private string _username;
        private string _password;
        private string _url;
        private int _port;
        private TimeSpan _timeout;
        private string _baseDN;
        private string _ldapFilter;
        private string[] _attributes;
        private AuthType _auth;


        /// <summary>
        /// auth defaults to Negotiate; the values are only stored here, so bad settings surface in
        /// Execute as a logged exception.
        /// </summary>
        public LDAPDataReader(UBIKEnvironment environment, string username, string password, string url, int port, TimeSpan timeout, string baseDN, string ldapFilter, string[] attributes, AuthType auth = AuthType.Negotiate) :
            base(environment)
        {
            _username = username;
            _password = password;
            _url = url;
            _port = port;
            _timeout = timeout;
            _baseDN = baseDN;
            _ldapFilter = ldapFilter;
            _attributes = attributes;
            _auth = auth;
        }
        /// <summary>
        /// No scanner is supplied for any meta proxy; data arrives only through Execute.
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
            // Exactly one target meta proxy is required; with none or several, an empty list is
            // returned without contacting the server.
            MetaProxy metaProxy = TargetMetaProxies != null && TargetMetaProxies.Count() == 1 ? TargetMetaProxies.First() : null;
            if (metaProxy == null)
            {
                return retProxies;
            }

            try
            {
                // The connection binds inside the LdapClient constructor and is disposed when the
                // try block is left, after the save.
                using var ldapClient = new LdapClient(_username, _password, _url, _port, _timeout, _auth);
                // Attributes that an entry lacks are absent from its dictionary.
                var users = ldapClient.Search(_baseDN, _ldapFilter, _attributes);

                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103001, $"Before foreach user!", this);
                foreach (var user in users)
                {
                    UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103002, $"Writing to proxy for a user!", this);
                    var proxy = WriteLDAPUserToProxy(metaProxy, user, ts);
                    UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103003, $"after writing to proxy: still there", this);

                    // A null proxy (no uid or no proxy manager) is skipped; only proxies for which
                    // IsSaved reports false are collected.
                    if (proxy != null && !proxy.IsSaved())
                    {
                        var status = ProxyImportStatus.NEW;
                        // If the proxy does not allow the change to NEW, it is marked FAILED but
                        // is still saved and reported.
                        proxy.ImportStatus = proxy.AllowStatusChange(status) ? status : ProxyImportStatus.FAILED;
                        changedProxies.Add(proxy);
                    }
                }
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103004, $"Proxification complete, now writing to DB!", this);
                // Each collected proxy is reported with its own status and Successfull set to
                // true.
                if(changedProxies.SaveAllItems()) {
                    foreach (UBIK.Interface.Proxy proxy in changedProxies)
                    {
                        retProxies.Add(new ProxyUpdateInformation(proxy) { Status = proxy.ImportStatus, Successfull = true });
                    }
                    return retProxies;
                }
                // Reached only when the batch save reports false, after which the empty list is
                // returned.
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103005, $"writing to DB complete!", this);

            }
            catch (Exception e)
            {
                // Bind, search and save errors all end here; the caller gets the list as it stood,
                // without an exception.
                UBIKKernel.LogException(100000, this, e);
            }

            return retProxies;
        }


        /// <summary>
        /// Returns null when the entry has no uid or no proxy manager exists; otherwise returns the
        /// found or new proxy with the entry's values applied but not saved.
        /// </summary>
        private Proxy WriteLDAPUserToProxy(MetaProxy metaProxy, Dictionary<string, string> data, DateTime? ts)
        {
            if (!data.ContainsKey("uid"))
            {
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103006, $"No UID!", this);
                return null;
            }
            ProxyManager proxyManager = Environment.GetProxyManager();
            if (proxyManager == null)
            {
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103007, $"ProxyManager is null!", this);
                return null;
            }
            Proxy proxy;
            // For example, an entry with uid "u100" matches the proxy whose PX_uid is "u100"; when
            // none is found, a new instance is created.
            if (!proxyManager.TryLoadProxyExt(metaProxy, new IExternalPrimaryKey[] { new ExternalPrimaryKey<string>("PX_uid", data["uid"]) }, false, out proxy))
            {
                proxy = metaProxy.CreateNewInstance() as Proxy;
            }
            if (proxy != null)
            {
                foreach (var d in data)
                {
                    // Every attribute, uid included, goes to PX_ plus its name, for example mail
                    // to PX_mail; a property that cannot be set is logged and the others are still
                    // applied.
                    if (!proxy.TrySetImportValue<string>($"PX_{d.Key}", d.Value, ts))
                    {
                        UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103008, $"Failed to set import value {d.Key}", this);
                    }
                }
            }
            else
            {
                // Reached when CreateNewInstance yields no Proxy; null is returned and Execute
                // skips it.
                UBIKKernel.LogDebugOutput(MethodBase.GetCurrentMethod(), 103009, $"Proxy is null! This really should not happen!", this);
            }

            return proxy;
        }
    }
}
