using System.Linq.Expressions;
using System.Security.Principal;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Validation;
using FensaFen.EntityModel.Security;

namespace FensaFen.EntityModel {
	/// <summary>
	/// Event argument sent at the completion of an asynchronous login, and at logout,
	/// both at logout request by the client and on unexpected logout.
	/// </summary>
  public class LoginEventArgs : AsyncEventArgs<SessionBundle> {

		/// <summary>
		/// Backing field so that the public getter can throw the stored error first.
		/// </summary>
		private SessionBundle _bundle;
		#region ctors

    /// <summary>
    /// Completed async login
    /// </summary>
    /// <param name="credential">The credential used for the login.</param>
    /// <param name="userState">The user state.</param>
    public LoginEventArgs(ILoginCredential credential, object userState) : base(userState) {
			// Only the success path records the credential; the error constructor leaves it null.
			LoginCredential = credential;
		}

    /// <summary>
    /// Completed async login with exception
    /// </summary>
    /// <param name="workState">The work state of the asynchronous operation.</param>
    /// <param name="userState">The user state.</param>
    internal LoginEventArgs(AsyncWorkState workState, object userState)
			: base(workState, userState) {

		}
		#endregion

		/// <summary>
		/// The <see cref="ILoginCredential"/> associated with this login/logout.
		/// </summary>
		public ILoginCredential LoginCredential { get; private set; }
		/// <summary>
		/// The next session bundle for any subsequent sessions.
		/// </summary>
		public SessionBundle SessionBundle { 
			get {
				// Reading the bundle of a failed login throws the stored error instead of
				// returning a null bundle.
				if (HasError) throw Error;
				return _bundle;
			}
			internal set {
				_bundle = value;
			}
		}

	}
}
