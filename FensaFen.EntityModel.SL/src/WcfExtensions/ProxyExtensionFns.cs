using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace FensaFen.EntityModel.WcfExtensions {
  public static class ProxyExtensionFns {
    /// <summary>
    /// Abort the WCF channel supplied.
    /// </summary>
    /// <param name="co">WCF channel to abort</param>
    /// <returns>Returns <b>true</b> if the channel was aborted.</returns>
    public static Boolean AbortChannelIfNeeded(this ICommunicationObject co) {
      // Null counts as already aborted. Opened or Created channels are left alone and return
      // false. Any exception from Abort is swallowed.
      if (co == null) return true;
      if (co.State == CommunicationState.Opened || co.State == CommunicationState.Created) {
        return false;
      }

      try {
        co.Abort();
      } catch {
      }

      return true;
    }

    /// <summary>
    /// Close the WCF channel supplied.
    /// </summary>
    /// <param name="co">WCF channel to close</param>
    public static void CloseChannel(this ICommunicationObject co) {
      if (co == null) return;
      try {
        // Closes only an Opened channel; any exception from Close is swallowed.
        if (co.State == CommunicationState.Opened) co.Close();
      } catch {
      }
    }
  }
}
