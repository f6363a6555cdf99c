namespace FensaFen.Install.DatabaseInstaller {
  /// <summary>
  /// The type of login error a <see cref="DemoAppLoginException"/> carries. No member is named by
  /// its callers.
  /// </summary>
  public enum DemoAppLoginExceptionTypes {
  }

  /// <summary>
  /// The specific reason for a DemoApp login error; each has its text in DemoAppLoginException.Message.
  /// </summary>
  public enum MessageTypes {
    IncorrectPassword,
    InvalidPassword,
    InvalidPasswordLength,
    InvalidUserName,
    EnterUsername,
    EnterPassword
  }
}
