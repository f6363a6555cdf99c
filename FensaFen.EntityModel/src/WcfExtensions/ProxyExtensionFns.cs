using System;
using System.ServiceModel;

namespace FensaFen.EntityModel.WcfExtensions {
  /// <summary>
  /// Provides several extension methods used to support WCF
  /// <see cref="ICommunicationObject"/> implemenatations in a client application.
  /// </summary>
  public static class ProxyExtensionFns {

    /// <summary>
    /// Aborts the underlying channel if needed. Does nothing if
    /// channel is in the Opened or Created state.
    /// </summary>
    /// <param name="co">Variable passed in is type ICommunicationObject.</param>
    /// <returns>True if the channel was closed</returns>
    public static Boolean AbortChannelIfNeeded(this ICommunicationObject co) {
      // A null object counts as already closed.
      if (co == null) {
        return true;
      }

      var cs = co.State;
      // Usable channels are left alone; only closing, closed or faulted ones are aborted.
      if (cs == CommunicationState.Opened || cs == CommunicationState.Created) {
        return false;
      }

      try {
        // Abort is used because Close fails on a faulted channel.
        co.Abort();
      }
      catch {
        // ignored as channel is in invalid state
      }
      return true;
    }

    /// <summary>
    /// Attempt to close the proxy channel. Will ignore any errors (such as
    /// closing when already in a closed or faulted state).
    /// </summary>
    /// <param name="co">Variable passed in cast as a ICommunicationObject.</param>
    public static void CloseChannel(this ICommunicationObject co) {
      if (co == null) {
        return;
      }

      try {
        // Close is only attempted on an open channel; other states are left as they are.
        if (co.State == CommunicationState.Opened) {
          co.Close();
        }
      }
      catch {
        // ignored at this point since channel is faulted and/or closed
      }
    }
  }
}
