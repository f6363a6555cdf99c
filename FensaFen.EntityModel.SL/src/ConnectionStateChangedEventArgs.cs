using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event arguments for a change in connection state.
  /// </summary>
  public class ConnectionStateChangedEventArgs : EventArgs {
    /// <summary>
    /// Initializes a new instance of the ConnectionStateChangedEventArgs class.
    /// </summary>
    /// <param name="isConnected">Whether now connected or not.</param>
    public ConnectionStateChangedEventArgs(bool isConnected) {
      // The value is a snapshot taken when the event is raised. The setter is private, so handlers
      // cannot change it.
      IsConnected = isConnected;
    }

    /// <summary>
    /// Gets whether the DomainService is connected or not.
    /// </summary>
    public bool IsConnected { get; private set; }
  }
}
