namespace FensaFen.Persistence {
  using System;

  using FensaFen.Util;

  /// <summary>EventArgs for DataService event handlers</summary>
  /// <remarks>The Handled flag indicates if the PersistenceServerException was handled</remarks>
  [Serializable]
  public class PersistenceServerErrorEventArgs : EventArgs {
    private PersistenceServerException mException;
    /// <summary>
    /// Handled starts false and is set by a handler to report that the failure was dealt with.
    /// UserException stays null unless a handler supplies its own exception.
    /// </summary>
    private bool mHandled;
    private Exception mUserException;

    /// <summary>The PersistenceServerException exception</summary>
    public PersistenceServerException Exception {
      get { return this.mException; }
    }

    /// <summary>The user defined Exception (if any)</summary>
    public Exception UserException {
      get { return this.mUserException; }
      set { this.mUserException = value; }
    }

    /// <summary>
    /// Whether the PersistenceServerException has been handled.
    /// </summary>
    public bool Handled {
      get { return this.mHandled; }
      set { this.mHandled = value; }
    }

    /// <summary>Construct a PersistenceServerErrorEventArgs instance</summary>
    /// <param name="pException">The PersistenceServerException thrown by the error</param>
    public PersistenceServerErrorEventArgs(PersistenceServerException pException) {
      this.mException = pException;
    }
  }
}
