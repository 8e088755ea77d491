/*
 * Registers the Active Directory module with the host through MEF: the attributes export ADPlugin
 * as an IUbikPlugin with its id, name, version and minimum kernel and database versions, and the
 * class adds no members.
 */
using System;
using System.ComponentModel.Composition;
using UBIK.Injection;

namespace UBIK.Interface.Module.ActiveDirectory 
{
	[Export(typeof(UBIK.Injection.IUbikPlugin))]
	[ExportMetadata("ID", "480F1FE6-594A-4F49-BCCE-EE247254426E")]
	[ExportMetadata("Type", typeof(ADPlugin))]
	[ExportMetadata("Name", "ADPlugin")]
	[ExportMetadata("Description", "Active Directory Plugin")]
	[ExportMetadata("Version", 1)]
	[ExportMetadata("MinimumKernelVersion", "2.4.0.0")]
	[ExportMetadata("MinimumDatabaseVersion", "2.4.0.0")]
	[ExportMetadata("Company", "Fentalin GmbH")]
	public class ADPlugin : UBIK.Injection.IUbikPlugin 
	{
	}
}
