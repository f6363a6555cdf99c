using System;

namespace FensaFen.Core.Composition {
  /// <summary>
  /// Arguments of the <see cref="CompositionHost.Recomposed"/> event.
  /// </summary>
  public class RecomposedEventArgs : EventArgs {
    public RecomposedEventArgs() {
    }

    public RecomposedEventArgs(Exception error) {
      Error = error;
    }

    /// <summary>The error met while recomposing, if any.</summary>
    public Exception Error { get; private set; }

    public bool HasError { get { return Error != null; } }
  }
}
