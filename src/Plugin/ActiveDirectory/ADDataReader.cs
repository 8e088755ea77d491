/*
 * Imports the user members of one Active Directory group into proxies. Execute initializes the
 * domain context from PrincipalName, reads the group by GroupGuid, and writes each user through
 * WriteADUserToProxy into a proxy whose GUID equals the user's object GUID, so later runs find the
 * same proxy. Unsaved proxies are marked NEW and saved together. Update entries are returned only
 * when that save succeeds; otherwise the list is empty.
 */
using System.Collections.Generic;
using UBIK.Kernel;
using UBIK.Interface;
using System.Linq;
using System;

namespace UBIK.Plugin.ActiveDirectory
{
    public class ADDataReader : ADBaseExecutor, IInterfaceExecutor
    {
        #region PUBLIC
        public ADDataReader(UBIKEnvironment environment, string principal_name, string group_guid) : base(environment, principal_name, group_guid) 
        {

        }

        public override IList<ProxyUpdateInformationBase> Execute()
        {
            UBIKClassList<Proxy> changedProxies = new UBIKClassList<Proxy>();
            List<ADUser> userList = null;

            // When the domain context cannot be opened, an empty list is returned and no proxies
            // are touched.
            if (!this.TryInitializePrincipalDomain(this.PrincipalName))
            {
                return new List<ProxyUpdateInformationBase>();
            }


            // Non-recursive, so only direct members are read; if any member fails to map, no proxy
            // is written.
            if (this.TryGetADUsersByGroupGuid(this.GroupGuid, out userList))
            {
                // One timestamp is shared by all values written in this run.
                DateTime ts = DateTime.Now;
                // Exactly one target meta proxy is required; otherwise nothing is collected and
                // the result stays empty.
                MetaProxy metaProxy = TargetMetaProxies != null && TargetMetaProxies.Count() == 1 ? TargetMetaProxies.First() : null;

                if (metaProxy != null)
                {
                    foreach (ADUser user in userList)
                    {
                        Proxy proxy = this.WriteADUserToProxy(metaProxy, user, ts);
                        if (!proxy.IsSaved())
                        {
                            var status = ProxyImportStatus.NEW;
                            proxy.ImportStatus = proxy.AllowStatusChange(status) ? status : ProxyImportStatus.FAILED;
                            changedProxies.Add(proxy);
                        }
                    }

                }

                // Entries are built only when the batch save succeeds, and each is marked
                // Successfull.
                if (changedProxies.SaveAllItems())
                {
                    var retProxies = new List<ProxyUpdateInformationBase>();
                    foreach (Proxy proxy in changedProxies)
                    {
                        retProxies.Add(new ProxyUpdateInformation(proxy) { Status = proxy.ImportStatus, Successfull = true });
                    }
                    return retProxies;
                }
        }
            // Reached when the group read or the save fails.
            return new List<ProxyUpdateInformationBase>();
        }
        #endregion PUBLIC

        #region PRIVATE
        /// <summary>
        /// Loads the proxy whose GUID equals the user's, or else creates a new instance with that
        /// GUID; if the text does not parse as a GUID, null is returned.
        /// </summary>
        private Proxy WriteADUserToProxy(MetaProxy metaProxy, ADUser u, DateTime ts)
        {
            ProxyManager pmng = this.Environment.GetProxyManager();
            Proxy proxy = null;


            if (Guid.TryParse(u.Guid, out System.Guid guid))
            {
                if (!pmng.TryLoadProxy(guid, ref proxy))
                {
                    proxy = metaProxy.CreateNewInstance(guid) as Proxy;
                }
            }

            if (proxy != null)
            {
                // Results of TrySetImportValue are ignored, so a property that cannot be set is
                // skipped without a log entry.
                proxy.TrySetImportValue<string>("PX_AD_GUID", u.Guid, ts);
                proxy.TrySetImportValue<Boolean>("PX_AD_ENABLED", u.Enabled, ts);
                proxy.TrySetImportValue<string>("PX_DOMAINNAME", u.Domain, ts);
                proxy.TrySetImportValue<string>("PX_LOGINNAME", u.Login, ts);
                proxy.TrySetImportValue<string>("PX_NAME", u.NameDisplay, ts);

                // These two are fixed values written for each user, not read from the directory.
                proxy.TrySetImportValue<bool>("PX_USE_DOMAIN_CREDENTIALS", true, ts);
                proxy.TrySetImportValue<string>("PX_NAMESPACE", "CA.PI", ts);
                // First name, last name and email go into numbered PX_MP_UA_ properties.
                proxy.TrySetImportValue<string>("PX_MP_UA_0001", u.NameFirst, ts);
                proxy.TrySetImportValue<string>("PX_MP_UA_0002", u.NameLast, ts);
                proxy.TrySetImportValue<string>("PX_MP_UA_0005", u.Email, ts);
            }

            return proxy;
        }

        #endregion PRIVATE
    }
}
