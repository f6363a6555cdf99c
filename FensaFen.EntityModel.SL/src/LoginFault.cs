using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// This class represents a fault specific to login operations.  To return a custom implementation of this class
  /// which can be used in Silverlight, you will need to derive from both this class and LoginException.  This will
  /// enable a properly serialized version of the exception to come back to the client and be thrown.
  /// </summary>
  [DataContract]
  [KnownType(typeof(TypeWrapperSL))]
  public class LoginFault {

    /// <summary>
    /// Create a new instance of this class.
    /// </summary>
    /// <param name="ex">The LoginException to wrap and serialize.</param>
    internal LoginFault(LoginException ex) {
      // Keeps the exception so the Type member can report its runtime type on serialization.
      _exception = ex;
      LoginExceptionType = _exception.ExceptionType;
      Message = _exception.Message;
      UserData = new Dictionary<String, Object>();
      // Only subclasses contribute user data: their declared public properties are copied by name,
      // so two properties sharing a name would throw on Add.
      if (_exception.GetType() != typeof(LoginException)) {
        PropertyInfo[] props = ex.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.GetProperty);
        foreach (var prop in props) {
          UserData.Add(prop.Name, prop.GetValue(ex, null));
        };
      }
    }

    internal LoginException ToException() {
      // _type is set only by the Type setter during deserialization, so this must be called on a
      // deserialized fault.
      if (_type == typeof(LoginException)) {
        _exception = new LoginException(LoginExceptionType, Message);
        return _exception;
      }
      var hasUserData = UserData.Count > 0;
      ConstructorInfo ctor = null;
      if (hasUserData) {
        // Looks for a (String, Dictionary<String, Object>) constructor first, then (String), and
        // finally the parameterless one.
        ctor = _type.GetConstructor(new Type[] { typeof(String), UserData.GetType() });
        if (ctor != null)
          return (LoginException)ctor.Invoke(new Object[] { Message, UserData });
      }
      ctor = _type.GetConstructor(new Type[] { typeof(String) });
      if (ctor != null)
        return (LoginException)ctor.Invoke(new Object[] { Message });
      // Throws if the type has no parameterless constructor.
      return (LoginException)Activator.CreateInstance(_type);
    }

    /// <summary>
    /// Returns the type of the LoginException.
    /// </summary>
    [DataMember(Order = 0)]
    public ITypeWrapper Type { get { return new TypeWrapperSL(_exception.GetType()); } set { _type = value.Type; } }

    /// <summary>
    /// Returns the LoginExceptionType of the LoginException instance.
    /// </summary>
    [DataMember]
    public LoginExceptionType LoginExceptionType { get; set; }

    /// <summary>
    /// Returns the Message of the LoginException.
    /// </summary>
    [DataMember]
    public String Message { get; set; }
    
    /// <summary>
    /// Returns any custom user data of the exception.
    /// </summary>
    [DataMember]
    public Dictionary<String, Object> UserData { get; set; }

    
    private LoginException _exception;
    private Type _type;
  }
}
