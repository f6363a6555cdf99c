using System;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;


namespace FensaFen.Install.DatabaseInstaller {
  /// <summary>
  /// This exception is thrown when a DemoApp login error occurs. The 'DemoAppLoginExceptionType' property
  /// identifies the type of login error and the 'MessageType' property identifies the specific reason for
  /// the error.
  /// </summary>
  [Serializable]
  public class DemoAppLoginException : FensaFenException {
    /// <summary>
    /// These three keys are shared by GetObjectData and the deserializing constructor, so renaming
    /// one breaks reading exceptions serialized under the old name.
    /// </summary>
    private const string DEMOAPP_LOGIN_EXCEPTION_TYPE = "DemoAppLoginExceptionType";
    private const string MESSAGE_TYPE = "MessageType";
    private const string USER_NAME = "UserName";

    /// <summary> 
    /// De-serializes this Exception from a SerializationInfo
    /// </summary>        
    protected DemoAppLoginException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
      // Fields are read back with the same keys and types GetObjectData wrote. A key that is
      // absent makes GetValue throw, so deserialization fails.
      DemoAppLoginExceptionType = (DemoAppLoginExceptionTypes) pInfo.GetValue(DEMOAPP_LOGIN_EXCEPTION_TYPE, typeof (DemoAppLoginExceptionTypes));
      MessageType = (MessageTypes) pInfo.GetValue(MESSAGE_TYPE, typeof (MessageTypes));
      UserName = (string) pInfo.GetValue(USER_NAME, typeof (String));
    }

    /// <summary>
    /// Serializes this Exception into a SerializationInfo
    /// </summary>        
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      // The base data goes in first, so the message and stack trace survive a round trip alongside
      // the three extra fields.
      base.GetObjectData(pInfo, pContext);

      pInfo.AddValue(DEMOAPP_LOGIN_EXCEPTION_TYPE, DemoAppLoginExceptionType);
      pInfo.AddValue(MESSAGE_TYPE, MessageType);
      pInfo.AddValue(USER_NAME, UserName);
    }

    /// <summary>
    /// Constructs an instance of DemoAppLoginException whose 'DemoAppLoginExceptionType' is specified
    /// by 'pDemoAppLoginExceptionType' and whose 'MessageType' property is specified by 'pMessageType'.
    /// </summary>
    /// <param name="pDemoAppLoginExceptionType">The 'DemoAppLoginExceptionType' identifying the type of login attempt error.</param>
    /// <param name="pMessageType">The number for the message that describes the specific reason for the login error.</param>
    public DemoAppLoginException(DemoAppLoginExceptionTypes pDemoAppLoginExceptionType, MessageTypes pMessageType)
      : this(pDemoAppLoginExceptionType, pMessageType, String.Empty) {
    }

    /// <summary>
    /// Constructs an instance of DemoAppLoginException whose 'DemoAppLoginExceptionType' is specified
    /// by 'pDemoAppLoginExceptionType', whose 'MessageType' property is specified by 'pMessageType', and whose
    /// 'UserName' property is the name of the user attempting to login.
    /// </summary>
    /// <param name="pDemoAppLoginExceptionType">The 'DemoAppLoginExceptionType' identifying the type of login attempt error.</param>
    /// <param name="pMessageType">The number for the message that describes the specific reason for the login error.</param>
    /// <param name="pUserName">The name of the user attempting to login.</param>
    public DemoAppLoginException(DemoAppLoginExceptionTypes pDemoAppLoginExceptionType, MessageTypes pMessageType, string pUserName) : base() {
      // The fields are readonly, so they can only be set here and in the deserializing
      // constructor.
      DemoAppLoginExceptionType = pDemoAppLoginExceptionType;
      MessageType = pMessageType;
      UserName = pUserName;
    }

    /// <summary>
    /// The 'DemoAppLoginExceptionType' associated with this instance of DemoAppLoginException.
    /// </summary>
    public readonly DemoAppLoginExceptionTypes DemoAppLoginExceptionType;

    /// <summary>
    /// The 'MessageType' associated with this instance of DemoAppLoginException.
    /// </summary>
    public readonly MessageTypes MessageType;

    /// <summary>
    /// The 'UserName' associated with this instance of DemoAppLoginException.
    /// Typically this would be the name of the user attempting to login.
    /// </summary>
    public readonly String UserName;

    /// <summary>
    /// The text depends only on MessageType. DemoAppLoginExceptionType and UserName never appear in
    /// it, and any unlisted value falls through to the generic text.
    /// </summary>
    public override string Message {
      get {
        switch (MessageType) {
          case MessageTypes.IncorrectPassword:
            return "Incorrect Password";

          case MessageTypes.InvalidPassword:
            return "Invalid Password";

          case MessageTypes.InvalidPasswordLength:
            return "Invalid Password Length";

          case MessageTypes.InvalidUserName:
            return "Invalid User Name";

          case MessageTypes.EnterUsername:
            return "Enter User Name";

          case MessageTypes.EnterPassword:
            return "Enter Password";

          default:
            return "Miscellaneous User Error";
        }
      }
    }
  }
}
