using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using System.Reflection;

namespace FensaFen.EntityModel {
/// <summary>
/// A dyanamic fault that carries the exception details for clients. This class 
/// must remain public. 
/// </summary>
[DataContract, KnownType(typeof(TypeWrapper))]
public class LoginFault {
	/// <summary>
	/// Set on the server side, or rebuilt by ToException on the client; it is null right after
	/// deserialization.
	/// </summary>
	LoginException _exception;
	/// <summary>
	/// Only filled by the Type setter during deserialization, so ToException relies on it.
	/// </summary>
	Type _type;

	internal LoginFault(LoginException ex) {
		_exception = ex;
		LoginExceptionType = _exception.ExceptionType;
		Message = _exception.Message;
		UserData = new Dictionary<string, object>();

		// Only subclasses carry extra data: their own public instance properties are copied into
		// UserData to be passed back into a matching constructor.
		if (_exception.GetType() != typeof(LoginException)) {
			var props = ex.GetType().GetProperties(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.GetProperty);
			foreach (var prop in props) {
				// Values must be serializable by the data contract serializer or the fault cannot
				// be sent.
				UserData.Add(prop.Name, prop.GetValue(ex, null));
			}
		}
	}

	internal LoginException ToException() {
		// The base type is rebuilt directly from the carried kind and message.
		if (_type == typeof(LoginException)) {
			_exception = new LoginException(LoginExceptionType, Message);
			return _exception;
		} 
		bool hasUserData = UserData.Count > 0;
		ConstructorInfo ctor = null;
		if (hasUserData) {
			// The constructor is chosen in order: message with user data, then message only, then
			// parameterless.
			ctor = _type.GetConstructor(new Type[] { typeof(String), UserData.GetType() });
			if (ctor != null) {
				return (LoginException) ctor.Invoke(new object[]{ Message, UserData });
			}
		}
		ctor = _type.GetConstructor(new Type[] { typeof(String) });
		if (ctor != null) {
			return (LoginException)ctor.Invoke(new object[] { Message });
		}
		// Throws if the type has no parameterless constructor.
		return (LoginException)Activator.CreateInstance(_type);
	}

	/// <summary>
	/// The type of exception that is being carried in this fault. This isn't necessarily the type of
	/// the exception that was thrown, since a base type LoginException might be used.
	/// </summary>
	[DataMember(Order = 0)]
  public ITypeWrapper Type {
		// Always reports the runtime type of the carried exception; this getter needs _exception
		// to be set.
		get { return new TypeWrapper(_exception.GetType()); }
		set { _type = value.Type; }
	}
	/// <summary>
	/// The <see cref="LoginExceptionType"/> for this fault.
	/// </summary>
	[DataMember]
  public LoginExceptionType LoginExceptionType { get; set; }
	/// <summary>
	/// The Message for this fault.
	/// </summary>
	[DataMember]
  public String Message { get; set; }
	/// <summary>
	/// Additional user data that comes from the exception being carried.
	/// </summary>
	[DataMember]
  public Dictionary<String, Object> UserData { get; set; }
	
}
}
