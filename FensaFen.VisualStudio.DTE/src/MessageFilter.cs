/*
 * Installs a COM message filter so that COM calls rejected by a busy callee are retried instead of
 * failing at once. Register installs a new instance and Revoke installs none by passing null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace FensaFen.VisualStudio.DTE {
  [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IOleMessageFilter {
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
  }

  public class MessageFilter : IOleMessageFilter {
    [DllImport("Ole32.dll")]
    static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

    public static void Register() {
      IOleMessageFilter newFilter = new MessageFilter();
      IOleMessageFilter oldFilter = null;
      // The previous filter returned in oldFilter is dropped, so Revoke clears the filter rather
      // than putting the earlier one back.
      CoRegisterMessageFilter(newFilter, out oldFilter);
    }

    public static void Revoke() {
      IOleMessageFilter oldFilter = null;
      CoRegisterMessageFilter(null, out oldFilter);
    }

    #region IOleMessageFilter Members

    int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) {
      // Zero is SERVERCALL_ISHANDLED, so every incoming call is accepted.
      return 0;
    }

    int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType) {
      // Type 2 is SERVERCALL_RETRYLATER; any other rejection is not retried.
      if (dwRejectType == 2) // server is busy
      {
        // COM treats a value from 0 to 99 as an immediate retry, while 100 or more would be a
        // delay in milliseconds.
        return 99; // retry immediately
      }
      // -1 cancels the call, so it fails at the caller.
      return -1; // don't retry
    }


    int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) {
      // 2 is PENDINGMSG_WAITDEFPROCESS.
      return 2; // continue waiting
    }

    #endregion
  }
}
