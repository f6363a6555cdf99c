namespace FensaFen.EntityModel {

  /// <summary>
  /// Enum describing whether a login operation worked and if not, why not.
  /// </summary>
  public enum LoginExceptionType {
    /// <summary>
    /// None means the login succeeded; every other value names why it failed.
    /// </summary>
    None,
    InvalidUserName,
    InvalidPassword,
    InvalidPasswordLength,
    DuplicateUser,
    NoCredentials,
    NoLoginManager,
    Other,
    Unauthenticated
  }
}
