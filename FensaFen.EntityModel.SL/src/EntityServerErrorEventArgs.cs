using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// EventArgs for the ServerErrorEvent.
  /// </summary>
  public class EntityServerErrorEventArgs : EventArgs {
    private EntityServerException mException;
    /// <summary>
    /// The exception is fixed at construction. Handled starts false and changes only through its
    /// setter.
    /// </summary>
    private bool mHandled;
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pException">EntityServerException raised by a server instance error that casued this event to be raised.</param>
    public EntityServerErrorEventArgs(EntityServerException pException) {
      mException = pException;
    }

    /// <summary>
    /// Exception accessor.
    /// </summary>
    public EntityServerException Exception {
      get { return mException; }
    }

    /// <summary>
    /// Gets / sets if the exception has already been handled.
    /// </summary>
    public bool Handled {
      get { return mHandled; }
      set { mHandled = value; }
    }
  }
}
