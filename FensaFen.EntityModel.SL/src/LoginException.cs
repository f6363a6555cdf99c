using System;
using System.Security;

namespace FensaFen.EntityModel {

  /// <summary>Represents a login error.</summary>
  public class LoginException : EntityServerException {

    /// <summary>
    /// Construct a LoginException by message in the generic 'Other' category
    /// </summary>
    /// <param name="message">Exception message</param>
    public LoginException(string message) : 
      this(LoginExceptionType.Other, message) {
    }

    /// <summary>
    /// Construct a LoginException by exception type and message
    /// </summary>
    /// <param name="exceptionType">The login exception type.</param>
    /// <param name="message">Exception message</param>
    public LoginException(LoginExceptionType exceptionType, string message) {
      _message = message;
      _exceptionType = exceptionType;
    }

    /// <summary>
    /// Construct a LoginException by message
    /// </summary>
    /// <param name="exceptionType">The login exception type.</param>
    /// <param name="userName">UserName exception message</param>
    /// <param name="domain">Domain exception message</param>
    public LoginException(LoginExceptionType exceptionType, string domain, string userName) :
      this(exceptionType, domain, userName, -1) {
    }
    /// <summary>
    /// Construct a LoginException by message
    /// </summary>
    /// <param name="exceptionType">The login exception type.</param>
    /// <param name="userName">UserName exception message</param>
    /// <param name="domain">Domain exception message</param>
    /// <param name="minPasswordLength">The minimum password length</param>
    public LoginException(LoginExceptionType exceptionType, string domain, string userName, int minPasswordLength) {
      _exceptionType = exceptionType;
      _message = GetMessage(exceptionType, domain, userName, minPasswordLength);
    }

#if SILVERLIGHT

    internal LoginFault CreateFault() {
      return new LoginFault(this);
    }

#endif

    /// <summary>Exception message.</summary>
    public override string Message {
      get { return _message; }
    } string _message;

    /// <summary>Gets the LoginExceptionType for this LoginExceptionType.</summary>
    public LoginExceptionType ExceptionType {
      get { return _exceptionType; }
    } LoginExceptionType _exceptionType;

    /// <summary>
    /// Allows the application to customize (internationalize) the LoginException messages
    /// </summary>
    protected virtual string GetMessage (LoginExceptionType exceptionType, string domain, string userName, int minPasswordLength) {

      string domainMsg;
      if (string.IsNullOrEmpty(domain))
        domainMsg = " in this application";
      else
        domainMsg = " in the '"+domain+"' domain";

      switch (exceptionType) {
        case LoginExceptionType.InvalidUserName:
          return string.Format(InvalidUserNameMessage, domainMsg, userName);
        case LoginExceptionType.InvalidPassword:
          return string.Format(InvalidPasswordMessage, domainMsg, userName);
        case LoginExceptionType.InvalidPasswordLength:
          return string.Format(InvalidPasswordLengthMessage, domainMsg, userName, minPasswordLength);
        case LoginExceptionType.DuplicateUser:
          return string.Format(DuplicateUserMessage, domainMsg, userName);
        case LoginExceptionType.NoCredentials:
          return string.Format(NoCredentialsMessage);
        case LoginExceptionType.NoLoginManager:
          return string.Format(NoLoginManagerMessage);
        default :
          return string.Empty;
      }
    }
    static string InvalidUserNameMessage = "'{1}' is not a user name{0}.";
    static string InvalidPasswordMessage = "Invalid Password for user '{1}'{0}.";
    static string InvalidPasswordLengthMessage = "Password for user '{1}'{0} must be at least {2} chars long.";
    static string DuplicateUserMessage = "'{1}' already exists{0}.";
    static string NoCredentialsMessage  = "Failed to login before using EntityManager or submitted null credentials.";
    static string NoLoginManagerMessage = "LoginManager is required but failed to find one.";
  }
}
