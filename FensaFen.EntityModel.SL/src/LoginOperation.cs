/*
 * Wraps an asynchronous login. The public constructor builds LoginEventArgs from the credential
 * and user state, and SessionBundle reads the result from those args, so reading it after a failed
 * login throws the recorded error.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using FensaFen.Core;
using System.Windows.Controls.Primitives;


namespace FensaFen.EntityModel {
  /// <summary>
  /// Login operation.
  /// </summary>
  public class LoginOperation : BaseOperation<LoginEventArgs, LoginOperation> {

    /// <summary>
    /// Constructor
    /// </summary>
    public LoginOperation(ILoginCredential credential, object userState, Action<LoginOperation> callback) :
      this(callback, new LoginEventArgs(credential, userState)) { }

    /// <summary>
    /// Accepts prebuilt event args; the public constructor delegates here.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal LoginOperation(Action<LoginOperation> callback, LoginEventArgs args) :
      base(callback, args) { }
    
    /// <summary>
    /// The resulting SessionBundle, if any.
    /// </summary>
    public SessionBundle SessionBundle { get { return TypedEventArgs.SessionBundle; } }
  }
}
