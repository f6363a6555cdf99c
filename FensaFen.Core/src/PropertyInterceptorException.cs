using System;
using System.Runtime.Serialization;

namespace FensaFen.Core {
  /// <summary>
  /// PropertyInterceptorException
  /// </summary>
  [Serializable]
  public class PropertyInterceptorException : FensaFenException {
    /// <summary>
    /// Constructs a new instance of PropertyInterceptorException. 
    /// </summary>
    public PropertyInterceptorException() { }

    /// <summary>
    /// Constructs a new instance of PropertyInterceptorException based on a pMessage. 
    /// </summary>
    /// <param name="pMessage"></param>
    public PropertyInterceptorException(String pMessage) : base(pMessage) { }
    /// <summary>
    /// Constructs a new instance of PropertyInterceptorException based on a pMessage and Exception. 
    /// </summary>
    /// <param name="pMessage"></param>
    /// <param name="pException"></param>
    public PropertyInterceptorException(String pMessage, Exception pException) : base(pMessage, pException) { }

    /// <summary>
    /// Constructs a new instance of PropertyInterceptorException based on a pMessage and an object[]. 
    /// </summary>
    /// <param name="pMessage"></param>
    /// <param name="pMessageArgs"></param>
    public PropertyInterceptorException(String pMessage, params Object[] pMessageArgs)
      : base(String.Format(pMessage, pMessageArgs)) { }

    /// <summary>
    /// Deserialization calls this constructor to rebuild the exception from its serialized fields.
    /// Without it, serialization of this [Serializable] type fails to read the exception back, for
    /// example when it crosses an application domain boundary.
    /// </summary>
    protected PropertyInterceptorException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
    }
    
  }
}
