namespace FensaFen.EntityModel.Security {
  /// <summary>
  /// Defines the LoginState.
  /// </summary>
  public enum LoginState {
    /// <summary>
    /// User is logged in, e.g. has provided valid authentication credentials.
    /// </summary>
    LoggedIn = 0x01,
    /// <summary>
    /// User is not logged in, and needs to explicitly provide valid authentication credentials
    /// in order to login.
    /// </summary>
    LoggedOutMustLoginExplicitly = 0x02,
  }
}
