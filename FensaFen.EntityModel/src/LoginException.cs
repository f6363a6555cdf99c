using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Exception thrown when a user login (authentication) fails.
  /// </summary>
  [Serializable]
  public class LoginException : EntityServerException {

    private LoginExceptionType _exceptionType;
    private string _message;

    #region Constructors 

    /// <summary>The Serializable Constructor. </summary>
    protected LoginException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
      // Reads back the entry that GetObjectData writes under "exceptionType", so the two names
      // must stay identical.
      _exceptionType = (LoginExceptionType) pInfo.GetValue("exceptionType", typeof(LoginExceptionType));
      foreach (SerializationEntry entry in pInfo) {
        if (entry.Name == "loginMessage") {
          _message = (string) entry.Value;
        }
      }
    }

    /// <summary>Called to create the object graph.</summary>
    /// <param name="pInfo"></param>
    /// <param name="pContext"></param>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
      // Stored under the same name the serialization constructor reads.
      pInfo.AddValue("exceptionType", _exceptionType);
      pInfo.AddValue("loginMessage", _message);
    }

    /// <summary>
    /// Gets a new LoginException providing only the  error message. 
    /// </summary>
    public LoginException(string message)
      : this(LoginExceptionType.Other, message) {}

    /// <summary>
    /// Gets a new LoginException with specific error message and exception type. 
    /// </summary>
    public LoginException(LoginExceptionType exceptionType, string message) {
      _message = message;
      _exceptionType = exceptionType;
    }

    /// <summary>
    /// Construct and new LoginException for the specified LoginExceptionType and user name values. 
    /// </summary>
    public LoginException(LoginExceptionType exceptionType, string domain, string userName)
      : this(exceptionType, domain, userName, -1) {}

    /// <summary>
    /// Construct and new LoginException for the specified LoginExceptionType and user name values. 
    /// </summary>
    public LoginException(LoginExceptionType exceptionType, string domain, string userName, int minPasswordLength) {
      _exceptionType = exceptionType;
      // GetMessage is virtual, so an override runs here before any derived constructor body has
      // set its own fields.
      _message = GetMessage(exceptionType, domain, userName, minPasswordLength);
    }

    #endregion

    #region Methods and Properties

    /// <summary>
    /// Placeholders: {0} is the domain phrase built in GetMessage, {1} the user name and {2} the
    /// minimum length. For example, domain "Sales" and user "bob" give "Invalid Password for user
    /// 'bob' in the 'Sales' domain."
    /// </summary>
    private static string InvalidUserNameMessage =
      "'{1}' is not a user name{0}.";

    private static string InvalidPasswordMessage =
      "Invalid Password for user '{1}'{0}.";

    private static string InvalidPasswordLengthMessage =
      "Password for user '{1}'{0} must be at least {2} chars long.";

    private static string DuplicateUserMessage =
      "'{1}' already exists{0}.";

    private static string NoCredentialsMessage =
      "Failed to login before using EntityManager or submitted null credentials.";

    private static string NoLoginManagerMessage =
      "LoginManager is required but failed to find one.";

    internal LoginFault CreateFault() {
      return new LoginFault(this);
    }

    /// <summary>The error message for this exception.</summary>
    public override string Message {
      // Returns the text built by the constructors instead of the base message.
      get { return _message; }
    }

    /// <summary>
    /// The LoginExceptionType.
    /// </summary>
    public LoginExceptionType ExceptionType {
      get { return _exceptionType; }
    }

    /// <summary>
    /// Builds the error message for the specified LoginExceptionType, domain, user name and minimum password length.
    /// </summary>
    protected virtual string GetMessage(LoginExceptionType exceptionType, string domain, string userName, int minPasswordLength) {
      string dom;
      // A null or empty domain falls back to the application-wide phrase.
      if (String.IsNullOrEmpty(domain)) {
        dom = " in this application";
      } else {
        dom = " in the '" + domain + "' domain";
      }
      switch (exceptionType) {
        case LoginExceptionType.InvalidUserName:
          return String.Format(InvalidUserNameMessage, dom, userName);
        case LoginExceptionType.InvalidPassword:
          return String.Format(InvalidPasswordMessage, dom, userName);
        case LoginExceptionType.InvalidPasswordLength:
          // minPasswordLength is -1 when the three-argument constructor was used.
          return String.Format(InvalidPasswordLengthMessage, dom, userName, minPasswordLength);
        case LoginExceptionType.DuplicateUser:
          return String.Format(DuplicateUserMessage, dom, userName);
        case LoginExceptionType.NoCredentials:
          return String.Format(NoCredentialsMessage);
        case LoginExceptionType.NoLoginManager:
          return String.Format(NoLoginManagerMessage);
        // Any other type, including Other, gives an empty message.
        default :
          return String.Empty;
      }
    }

    #endregion
  }
}
