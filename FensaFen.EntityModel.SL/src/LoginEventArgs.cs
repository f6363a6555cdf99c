using System;

namespace FensaFen.EntityModel {
  /// <summary>
  ///   EventArgs returned as the result from calling <see cref="LoginOperation"/>.  
  /// </summary>
  public class LoginEventArgs : AsyncEventArgs<SessionBundle> {

    /// <summary>
    ///   Constructor.
    /// </summary>
    public LoginEventArgs(ILoginCredential credential, object userState)
      : base(userState) {
      // The credential is stored for the completed event; it is not validated here.
      this.LoginCredential = credential;
    }

    internal LoginEventArgs(AsyncEventArgs.AsyncWorkState workState, object userState) :
      base(workState, userState) {
    }

    /// <summary>  
    /// The ILoginCredential containing the user's login credentials.  
    /// </summary>  
    public ILoginCredential LoginCredential {
      get;
      private set;
    }

    /// <summary>  
    /// The resulting SessionBundle from the login call.  
    /// </summary>  
    public SessionBundle SessionBundle {
      get {
        // A failed login throws its error on access rather than yielding a null bundle.
        if (HasError) { throw this.Error; }
        return _bundle;
      }
      internal set {
        _bundle = value;
      }
    }
    private SessionBundle _bundle;
  }
}
