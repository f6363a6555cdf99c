using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Holds the credentials used to log in.
  /// </summary>
  [DataContract()]
  public class LoginCredential : ILoginCredential {

    /// <summary>
    /// Values are stored as given, with no null or empty checks.
    /// </summary>
    public LoginCredential(string userName, string password, string domain) {
      UserName = userName;
      Password = password;
      Domain = domain;
    }

    #region ILoginCredential Members

    /// <summary>
    /// Gets the user's name
    /// </summary>
    [DataMember()]
    public string UserName { get; set; }

    /// <summary>
    /// Gets the user's password.
    /// </summary>
    [DataMember()]
    public string Password { get; set; }

    /// <summary>
    /// Gets the user's domain
    /// </summary>
    [DataMember()]
    public string Domain { get; set; }

    #endregion
  }
}
