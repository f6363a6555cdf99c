/*
 * Holds the GUID strings that identify the package and its menu command set.
 */
using System;

namespace FensaFen.DevTools.Orm.VSPackage;

static class GuidList
{
	public const string guidFensaFen_DevTools_Orm_VSPackagePkgString = "c683bd02-fe66-453a-a241-c37f6e543664";
	public const string guidFensaFen_DevTools_Orm_VSPackageCmdSetString = "437cd2c5-f1d5-43d2-b71e-f5dfa64542ba";
	/// <summary>
	/// Parsed once from the constant above for pairing with command IDs.
	/// </summary>
	public static readonly Guid guidFensaFen_DevTools_Orm_VSPackageCmdSet = new Guid(guidFensaFen_DevTools_Orm_VSPackageCmdSetString);
};
