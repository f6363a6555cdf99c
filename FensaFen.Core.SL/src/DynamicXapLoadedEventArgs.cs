using System;
using System.ComponentModel;

namespace FensaFen.Core {
  /// <summary>
  /// Event arguments associated with the <see cref="FensaFenConfiguration.DynamicXapLoaded"/> event.
  /// </summary>
  public class DynamicXapLoadedEventArgs : AsyncCompletedEventArgs {

    /// <summary>
    /// Construct a new <see cref="DynamicXapLoadedEventArgs"/> instance.
    /// </summary>
    /// <param name="error">The error, if any, that was raised during the dynamic .XAP load</param>
    /// <param name="cancelled">Flags that indicates whether the load operation was cancelled before it could finish.</param>
    public DynamicXapLoadedEventArgs(Exception error = null, bool cancelled = false)
      : base(error, cancelled, null) {
    }

    /// <summary>
    /// Indicates whether the dynamic .XAP was loaded successfully.
    /// </summary>
    public bool CompletedSuccessfully {
      // Success means neither an error nor a cancellation, so an instance built with no arguments
      // reports success; userState is always null.
      get { return !(HasError || Cancelled); }
    }

    /// <summary>
    /// Indicates whether an error was raised during the dynamic .XAP load.
    /// </summary>
    public bool HasError {
      get { return Error != null; }
    }

    
  }

}
