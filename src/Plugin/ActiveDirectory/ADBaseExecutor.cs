/*
 * Base for executors that read Active Directory groups through
 * System.DirectoryServices.AccountManagement. TryInitializePrincipalDomain must run first: it
 * stores the domain, opens a PrincipalContext and records success in Initialized.
 * TryGetADUsersByGroupGuid then finds a group by GUID in that context and turns its user members
 * into ADUser records, taking each account's domain and login from its SID. Derived classes supply
 * Execute, and no proxy scanner is provided.
 */
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using UBIK.Kernel;
using UBIK.Interface;
using UBIK.Interface.Scanner;

namespace UBIK.Plugin.ActiveDirectory
{
    public abstract class ADBaseExecutor : InterfaceExecutionBase, IInterfaceExecutor
    {
        public string PrincipalName { get; internal set; }
        public string GroupGuid { get; internal set; }
        public bool Initialized { get; internal set; }

        /// <summary>
        /// Set together with PrincipalName before TryInitialize uses both; only Domain is ever
        /// assigned.
        /// </summary>
        private ContextType _ctx_type;
        /// <summary>
        /// Replaced on each initialization attempt; the previous context is disposed first.
        /// </summary>
        private PrincipalContext _principal_ctx;

        #region PUBLIC
        internal bool TryInitializePrincipalDomain(string domain)
        {
            // A null or empty domain leaves PrincipalName and the context as they were and only
            // clears Initialized.
            if (string.IsNullOrEmpty(domain))
            {
                this.Initialized = false;
            }
            else
            {
                this.PrincipalName = domain;
                this._ctx_type = ContextType.Domain;
                this.Initialized = this.TryInitialize();
            }
            return (this.Initialized);
        }

        private bool TryInitialize()
        {
            try
            {
                // Disposing the earlier context first means repeated initialization does not leave
                // old contexts open.
                this._principal_ctx?.Dispose();
                this._principal_ctx = new PrincipalContext(this._ctx_type, this.PrincipalName);
                return (true);
            }
            catch (System.Exception )
            {
                // Any failure while creating the context gives false, and the exception is not
                // logged.
                return (false);
            }
        }

        /// <summary>
        /// Returns false for the whole group as soon as one member cannot be mapped; the members
        /// collected before it stay in retData.
        /// </summary>
        internal bool TryGetADUsersByGroupGuid(string groupGuid, out List<ADUser> retData, bool recursive = false)
        {
            GroupPrincipal grp_principal = null;
            retData = new List<ADUser>();

            // Before a successful initialization this returns false with an empty list and
            // performs no lookup.
            if (!this.Initialized) return (this.Initialized);
            try
            {
                grp_principal = GroupPrincipal.FindByIdentity(this._principal_ctx, IdentityType.Guid, groupGuid);
            }
            catch (System.Exception )
            {
                // A lookup error gives false, just as an unknown GUID does below.
                return (false);
            }
            if (grp_principal == null) return (false);

            // Only user members are read; a member of another kind, such as a nested group or a
            // computer, is skipped.
            foreach (UserPrincipal item in grp_principal.GetMembers(recursive).OfType<UserPrincipal>())
            {
                string[] san = item.Sid.Translate(typeof(NTAccount)).ToString().Split('\\');
                if (san.Length != 2 || !item.Guid.HasValue)
                {
                    return (false);
                }
                // An unknown enabled state counts as false; Guid holds the user's object GUID as
                // text.
                retData.Add(new ADUser
                {
                    Guid = item.Guid.ToString(),
                    Enabled = item.Enabled.HasValue ? item.Enabled.Value : false,
                    Domain = san[0],
                    Login = san[1],

                    NameFirst = item.GivenName,
                    NameLast = item.Surname,
                    NameMiddle = item.MiddleName,
                    NameDisplay = item.DisplayName,
                    Email = item.EmailAddress
                });                
            }
            return (true);
        }

        /// <summary>
        /// Only stores the names; Initialized stays false until TryInitializePrincipalDomain
        /// succeeds.
        /// </summary>
        public ADBaseExecutor(UBIKEnvironment environment, string principal_name, string group_guid) : base(environment) 
        {
            this.PrincipalName = principal_name;
            this.GroupGuid = group_guid;           
        }
         #endregion PUBLIC
        #region PROTECTED
        /// <summary>
        /// No scanner is supplied; data arrives only through Execute.
        /// </summary>
        protected override IProxyScanner GetProxyScannerInstance(MetaProxy metaProxy)
        {
            return null;
        }
        #endregion PROTECTED
    }
}
