namespace FensaFen.EntityModel {

  /// <summary>
  /// Credentials used to log in.
  /// </summary>
  public interface ILoginCredential {

    /// <summary>
    /// The user name.
    /// </summary>
    string UserName { get; set; }

    /// <summary>
    /// The password.
    /// </summary>
    string Password { get; set; }

    /// <summary>
    /// The domain.
    /// </summary>
    string Domain { get; set; }
  }
}
