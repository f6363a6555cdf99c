/*
 * Turns an exception raised on the service host into a data-contract object that can travel to the
 * client, and rebuilds an EntityServerException from it there. The constructor wraps the
 * exception, copies its message and remote details, and gathers user data from the original
 * exception's DataMember properties. After deserialization, the Type setter restores _type, and
 * ToException creates an instance of that type and copies the remote fields onto it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Reflection;

using FensaFen.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;


namespace FensaFen.EntityModel {
  /// <summary>
  /// Carries data about an exception that occurred on the remote service host, including any client-defined data.
  /// </summary>
  [DataContract]
  [System.Runtime.Serialization.KnownType(typeof(List<object>))]
  [System.Runtime.Serialization.KnownType(typeof(TypeWrapper))]
  public class EntityServerFault {

    private EntityServerException _exception;
    private Type _type;

    internal EntityServerFault(Exception ex) {
      _exception = EntityServerException.Wrap(ex, true);
      _type = _exception.GetType();
      Message = _exception.Message;
      // The remote name, details, stack trace and source describe the inner exception when there
      // is one, while Message comes from the wrapped exception.
      var realEx = ex.InnerException ?? ex;
      RemoteExceptionName = realEx.GetType().FullName;
      RemoteExceptionDetails = realEx.ToString();
      RemoteStackTrace = realEx.StackTrace;
      RemoteSource = realEx.Source;
      Cancelled = _exception.Cancelled;
      OperationType = _exception.OperationType;
      FailureType = _exception.FailureType;
      UserData = new Dictionary<string, object>();

      // If EntityServerException (this doesn't contain user-defined data)
      if (_exception.GetType() != typeof(EntityServerException)) {
       
        // DeclaredOnly limits this to public instance properties declared on the exception's own
        // type, so inherited Exception properties such as Message are not copied.
        var props = ex.GetType().GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
        foreach (var prop in props) {
          // Only properties marked DataMember go into UserData; a duplicate name would make Add
          // throw.
          if (prop.GetAttribute<DataMemberAttribute>() == null) continue;
          UserData.Add(prop.Name, prop.GetValue(ex,null));
        }
      }
    }

    internal EntityServerException ToException() {
      var hasUserData = UserData.Count > 0;
      // The constructor chosen depends on UserData, so the recorded type needs a (string)
      // constructor, or a (string, Dictionary) one when user data exists; otherwise Activator
      // throws.
      if(!hasUserData) {
        _exception = (EntityServerException) Activator.CreateInstance(_type, Message);
      } else {
        _exception = (EntityServerException) Activator.CreateInstance(_type, Message, UserData);
      }
      _exception.RemoteExceptionName = RemoteExceptionName;
      _exception.RemoteExceptionDetails = RemoteExceptionDetails;
      _exception.RemoteStackTrace = RemoteStackTrace;
      _exception.RemoteSource = RemoteSource;
      _exception.OperationType = OperationType;
      _exception.FailureType = FailureType;
      return _exception;
    }

    [DataMember(Order = 0)]
    public ITypeWrapper Type {
      // Serializing reports the type of the current _exception; deserializing stores the incoming
      // type in _type for ToException.
      get {
        return new TypeWrapper(_exception.GetType());
      }
      set {
        _type = value.Type;
      }
    }

    [DataMember(Order = 2)]
    public string Message { get; set; }

    [DataMember(Order = 2)]
    public string RemoteExceptionName { get; set; }

    [DataMember(Order = 2)]
    public string RemoteExceptionDetails { get; set; }

    [DataMember(Order = 2)]
    public string RemoteStackTrace { get; set; }

    [DataMember(Order = 2)]
    public string RemoteSource { get; set; }

    [DataMember(Order = 2)]
    public bool Cancelled { get; set; }

    [DataMember(Order = 2)]
    public PersistenceOperation OperationType { get; set; }

    [DataMember(Order = 2)]
    public PersistenceFailure FailureType { get; set; }

    [DataMember]
    public Dictionary<string, object> UserData { get; set; }
  }
}
