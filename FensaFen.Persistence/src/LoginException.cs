/*
 * LoginException turns a stored login failure kind, domain, user name and minimum password length
 * into a client-facing message when Message is read, not when it is thrown. Message picks a
 * template for the failure kind and fills it in. The serialization constructor and GetObjectData
 * store and restore those four fields under the same keys, so a deserialized copy builds the same
 * message.
 */
using System;
using FensaFen.Util;
using System.Runtime.Serialization;
using System.Data.SqlTypes;

namespace FensaFen.Persistence {
  /// <summary>
  /// Represents an exception that occurs during a login process.
  /// </summary>
  [Serializable]
  public class LoginException : PersistenceServerException {

    #region Public properties

    private LoginExceptionType mExceptionType;
    /// <summary>
    /// In these templates {0} always receives the domain phrase and {1} the user name, matching the
    /// argument order in Message; only the password length template also uses {2}.
    /// </summary>
    private static string InvalidUserNameMessage = "'{1}' is not a user name{0}.";
    private static string InvalidPasswordMessage = "Invalid Password for user '{1}'{0}.";
    private static string InvalidPasswordLengthMessage = "Password for user '{1}'{0} must be at least {2} chars long.";
    private static string DuplicateUserMessage = "'{1}' already exists{0}.";
    private static string NoCredentialsMessage = "Failed to login before using PersistenceManager or submitted null credentials.";
    private static string NoLoginManagerMessage = "LoginManager is required but failed to find one.";
    private static string UnauthorizedForCompany = "User is not assigned to any companies. Please contact support.";
    private string mDomain;
    private string mUserName;
    /// <summary>
    /// Only the InvalidPasswordLength message reads this value, and only the four-argument
    /// constructor sets it; otherwise it stays 0.
    /// </summary>
    private int mMinPasswordLength;

    /// <summary>
    /// Returns a user-friendly message ment for client applications.
    /// </summary>
    public override string Message {
      get {
        // For example, domain "Sales", user "bob" and InvalidPassword give "Invalid Password for
        // user 'bob' in the 'Sales' domain."; a null or empty domain gives "... user 'bob' in this
        // application."
        string domain = (string.IsNullOrEmpty(mDomain)) ? " in this application": " in the '" + mDomain + "' domain";
        string message;
        switch (mExceptionType) {
          case LoginExceptionType.InvalidUserName :
            message = string.Format(InvalidUserNameMessage, domain, mUserName);
            break;
          case LoginExceptionType.InvalidPassword:
            message = string.Format(InvalidPasswordMessage, domain, mUserName);
            break;
          // If this kind was built with the three-argument constructor, the length is formatted as
          // 0.
          case LoginExceptionType.InvalidPasswordLength:
            message = string.Format(InvalidPasswordLengthMessage, domain, mUserName, mMinPasswordLength);
            break;
          case LoginExceptionType.DuplicateUser:
            message = string.Format(DuplicateUserMessage, domain, mUserName);
            break;
          // These three kinds use fixed text and ignore domain and user name.
          case LoginExceptionType.NoCredentials:
            message = NoCredentialsMessage;
            break;
          case LoginExceptionType.NoLoginManager:
            message = NoLoginManagerMessage;
            break;
          case LoginExceptionType.UnauthorizedForCompany:
            message = UnauthorizedForCompany;
            break;
          // Any enum value not listed here yields an empty message rather than an exception.
          default:
            message = "";
            break;
        }
        return message;
      }
    }

    /// <summary>
    /// Returns the exception type that occurred.
    /// </summary>
    public LoginExceptionType ExceptionType {
      get { return mExceptionType; }
    }

    #endregion Properties

    #region Constructors
    
    /// <summary>
    /// LoginException constructor.
    /// </summary>
    protected LoginException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
      // Reassign defaults
      mExceptionType = (LoginExceptionType)pInfo.GetValue("exceptionType", typeof(LoginExceptionType));
      // These keys must match the ones written in GetObjectData; SerializationInfo.GetValue throws
      // if a key is missing, so renaming one side alone breaks deserialization.
      mDomain = (string)pInfo.GetValue("domain", typeof(string));
      mUserName = (string)pInfo.GetValue("userName", typeof(string));
      mMinPasswordLength = (int)pInfo.GetValue("minPasswordLength", typeof(int));
    }

    /// <summary>
    /// The base data is written first so the inherited exception state travels with the four added
    /// values.
    /// </summary>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
      pInfo.AddValue("exceptionType", mExceptionType);
      pInfo.AddValue("domain", mDomain);
      pInfo.AddValue("userName", mUserName);
      pInfo.AddValue("minPasswordLength", mMinPasswordLength);
    }

    /// <summary>
    /// LoginException constructor.
    /// </summary>
    /// <param name="pExceptionType">The <see cref="LoginExceptionType"/></param>
    /// <param name="pDomain">The <see cref="LoginCredential.Domain"/></param>
    /// <param name="pUserName">The <see cref="LoginCredential.UserName"/></param>
    public LoginException(LoginExceptionType pExceptionType, string pDomain, string pUserName) {
      // The minimum password length is left at 0 here.
      mExceptionType = pExceptionType;
      mDomain = pDomain;
      mUserName = pUserName;
    }

    /// <summary>
    /// LoginException constructor for use with DuplicateUser
    /// </summary>
    /// <param name="pExceptionType">The <see cref="LoginExceptionType"/></param>
    /// <param name="pDomain">The <see cref="LoginCredential.Domain"/></param>
    /// <param name="pUserName">The <see cref="LoginCredential.UserName"/></param>
    /// <param name="pMinPasswordLength">The minimum number of characters required for passwords if the exception type is Duplicate User.</param>
    public LoginException(LoginExceptionType pExceptionType, string pDomain, string pUserName, int pMinPasswordLength) {
      mExceptionType = pExceptionType;
      mDomain = pDomain;
      mUserName = pUserName;
      mMinPasswordLength = pMinPasswordLength;
    }

    #endregion Constructor
  }
}
