/*
 * Record of one directory user, filled by ADBaseExecutor.TryGetADUsersByGroupGuid and written into
 * a proxy by ADDataReader; its setters are internal, so only this assembly fills it.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using UBIK.Kernel;

namespace UBIK.Plugin.ActiveDirectory
{
    class ADUser
    {
        public string Guid { get; internal set; }
        /// <summary>
        /// Also false when the directory reports no enabled state.
        /// </summary>
        public bool Enabled { get; internal set; }
        public string Domain { get; internal set; }
        public string Login { get; internal set; }
        public string NameFirst { get; internal set; }
        public string NameLast { get; internal set; }
        public string NameMiddle { get; internal set; }
        public string NameDisplay { get; internal set; }
        public string Email { get; internal set; }
    }
}
