/*
 * Registers the LDAP module with the host through MEF, exporting LDAPPlugin as an IUbikPlugin with
 * its id, name, version and minimum kernel and database versions; the class adds no members.
 */
using System;
using System.ComponentModel.Composition;
using UBIK.Injection;

namespace UBIK.Interface.Module.LDAP
{
    [Export(typeof(UBIK.Injection.IUbikPlugin))]
    [ExportMetadata("ID", "9E5AA2B2-4E8D-45EC-A290-F95020B66090")]
    [ExportMetadata("Type", typeof(LDAPPlugin))]
    [ExportMetadata("Name", "LDAPPlugin")]
    [ExportMetadata("Description", "LDAP Plugin")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("MinimumKernelVersion", "4.0.0.0")]
    [ExportMetadata("MinimumDatabaseVersion", "4.0.0.0")]
    [ExportMetadata("Company", "Fentalin GmbH")]
    public class LDAPPlugin : UBIK.Injection.IUbikPlugin
    {
    }
}
