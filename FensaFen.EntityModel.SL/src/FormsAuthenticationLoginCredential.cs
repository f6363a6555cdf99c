using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contains user credential information entered by the user via Forms authentication.
  /// </summary>
  [DataContract] 
  public class FormsAuthenticationLoginCredential : LoginCredential {

    /// <summary>
    /// Initializes a new instance of the <see cref="FormsAuthenticationLoginCredential" /> class.
    /// </summary>
    public FormsAuthenticationLoginCredential()
      : base(string.Empty, string.Empty, string.Empty) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FormsAuthenticationLoginCredential" /> class.
    /// </summary>
    /// <param name="userName">A <see cref="String"/> representing the user name.</param>
    /// <param name="password">A <see cref="String"/> representing the user password.</param>
    /// <param name="domain">A <see cref="String"/> representing the user's Windows domain.</param>
    /// <param name="isPersistent">A <see cref="Boolean"/> that indicates whether the authentication ticket should persist locally on the machine.</param>
    public FormsAuthenticationLoginCredential(string userName, string password, string domain, bool isPersistent)
      : base(userName, password, domain) {
      // The base constructor takes only user name, password and domain, so the persistence flag is
      // stored here. The parameterless constructor never sets it, so that path leaves it false,
      // the default for a bool, meaning the sign-in is not remembered on the machine.
      this.IsPersistent = isPersistent;
    }

    /// <summary>
    /// Indicates whether the user credentials should be persisted locally.
    /// </summary>
    /// <returns>True if the credentials should be persisted.</returns>
    [DataMember] public bool IsPersistent { get; set; }

  }
}
