using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Used by <see cref="FensaFen.EntityModel.LoginManager.Login" />; may use a custom class instead.
  /// </summary>
  [DataContract]
  public class LoginCredential : ILoginCredential {
    /// <summary>
    /// Constructor that creates a LoginCredential by user name and password.
    /// </summary>
    /// <param name="userName">User name</param>
    /// <param name="password">Password</param>
    /// <param name="domain">Domain</param>
    public LoginCredential(string userName, string password, string domain) {
      // Values are stored as given, with no null or empty checks. Password is a DataMember, so it
      // is serialized along with UserName and Domain.
      this.UserName = userName;
      this.Password = password;
      this.Domain = domain;
    }

    /// <summary>Gets or sets the credential's user name.</summary>
    [DataMember]
    public string UserName { get; set; }

    /// <summary>Gets or sets the credential's password.</summary>
    [DataMember]
    public string Password { get; set; }

    /// <summary>Gets or sets the credential's domain.</summary>
    [DataMember]
    public string Domain { get; set; }

  }
}
