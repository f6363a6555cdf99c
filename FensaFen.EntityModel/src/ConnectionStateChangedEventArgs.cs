/*
 * Event data holding a single connected-or-not flag, fixed once at construction.
 */
using System;

namespace FensaFen.EntityModel {


  /// <exclude />
  public class ConnectionStateChangedEventArgs : EventArgs {
    public ConnectionStateChangedEventArgs(bool isConnected) {
      IsConnected = isConnected;
    }
    public bool IsConnected { get; private set; }
  }
}
