/*
 * Kinds of login failure; None is zero and so the default value.
 */
namespace FensaFen.EntityModel {
  public enum LoginExceptionType {
    None,
    InvalidUserName,
    InvalidPassword,
    InvalidPasswordLength,
    DuplicateUser,
    NoCredentials,
    NoLoginManager,
    Other
  }
}
