/*
 * Void callback that receives a caller-supplied token plus any number of arguments.
 */
namespace FensaFen.Persistence
{
	public delegate void ClientNotifyDelegate(object pUserToken, params object[] pArgs);
}
