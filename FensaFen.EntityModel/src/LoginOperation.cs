/*
 * Tracks an asynchronous login. The credential and user state go into LoginEventArgs, and
 * SessionBundle reads the resulting session from those args.
 */
using System;

namespace FensaFen.EntityModel
{
  public class LoginOperation : BaseOperation<LoginEventArgs, LoginOperation>
  {
    public LoginOperation(ILoginCredential credential, object userState, System.Action<LoginOperation> callback) 
      : this(callback, new LoginEventArgs(credential, userState))
    {
    }

    [Obsolete("For Faking only, not obsolete")]
    internal LoginOperation(System.Action<LoginOperation> callback, LoginEventArgs args)
      : base(callback, args) {
    }

    public SessionBundle SessionBundle {
      get { return TypedEventArgs.SessionBundle; }
    }
  }
}
