namespace FensaFen.Persistence {
  /// <summary>
  /// Represents credentials used to login to the persistence service.
  /// </summary>
  public interface ILoginCredential {

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    string UserName { get; set; }

    /// <summary>
    /// Gets or sets the password.
    /// </summary>
    string Password { get; set; }

    /// <summary>
    /// Gets or sets the domain.
    /// </summary>
    string Domain { get; set; }

  }
}
