/*
 * Command IDs, paired with the command-set GUID to register menu items.
 */
namespace FensaFen.DevTools.Orm.VSPackage;

static class PkgCmdIDList
{
	public const uint cmdidOrmInitialize = 0x100;
}
