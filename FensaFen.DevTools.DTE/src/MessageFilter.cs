using System;
using System.Runtime.InteropServices;

namespace FensaFen.DevTools.DTE
{
  /// <summary>
  /// Class containing the IOleMessageFilter
  /// thread error-handling functions.
  /// </summary>
  public class MessageFilter : IOleMessageFilter
  {
    private const int SERVERCALL_ISHANDLED = 0;
    private const int SERVERCALL_RETRYLATER = 2;
    private const int PENDINGMSG_WAITDEFPROCESS = 2;

    /// <summary>
    /// Registers a normal message filter that begins handling concurrency and busy events.
    /// </summary>
    public static void Register()
    {
      MessageFilter filter = new MessageFilter();
      IOleMessageFilter oldFilter = null;
      // The previous filter returned by COM is discarded, so Revoke clears filtering entirely
      // instead of restoring it.
      CoRegisterMessageFilter(filter, out oldFilter);
    }

    /// <summary>
    /// Revokes the registration of the message filter.
    /// </summary>
    public static void Revoke()
    {
      IOleMessageFilter oldFilter = null;
      CoRegisterMessageFilter(null, out oldFilter);
    }

    //
    // IOleMessageFilter functions.
    // Handle incoming thread requests.
    int IOleMessageFilter.HandleInComingCall(
      int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr
      lpInterfaceInfo)
    {
      // Every incoming call is accepted, so the IDE can call back into this thread while an
      // outgoing call waits.
      return SERVERCALL_ISHANDLED;
    }

    // Thread call was rejected, so try again.
    int IOleMessageFilter.RetryRejectedCall(IntPtr
      hTaskCallee, int dwTickCount, int dwRejectType)
    {
      // Only a busy rejection is retried; any other reject type cancels the call at once.
      if (dwRejectType == SERVERCALL_RETRYLATER)
      {
        // Retry immediately return >=0 & <100.
        return 99;
      }
      // Too busy; cancel call.
      return -1;
    }

    /// <summary>
    /// Messages arriving during an outgoing call get default processing instead of being dispatched
    /// or discarded.
    /// </summary>
    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee,
      int dwTickCount, int dwPendingType)
    {
      return PENDINGMSG_WAITDEFPROCESS;
    }

    [DllImport("Ole32.dll")]
    private static extern
      int CoRegisterMessageFilter(IOleMessageFilter newFilter, out
      IOleMessageFilter oldFilter);
  }

  /// <summary>
  /// PreserveSig on each method keeps the returned int as the raw COM result instead of turning it
  /// into an exception.
  /// </summary>
  [ComImport(), Guid("00000016-0000-0000-C000-000000000046"),
   InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IOleMessageFilter
  {
    [PreserveSig]
    int HandleInComingCall(
      int dwCallType,
      IntPtr hTaskCaller,
      int dwTickCount,
      IntPtr lpInterfaceInfo);

    [PreserveSig]
    int RetryRejectedCall(
      IntPtr hTaskCallee,
      int dwTickCount,
      int dwRejectType);

    [PreserveSig]
    int MessagePending(
      IntPtr hTaskCallee,
      int dwTickCount,
      int dwPendingType);
  }
}
