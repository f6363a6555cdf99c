using System;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents the result of an InvokerServerMethod call.
  /// </summary>
  [DataContract]
  public class InvokeServerMethodResult {

    /// <summary>
    /// Creates a new result holding the specified return value.
    /// </summary>
    public InvokeServerMethodResult(object returnObject) {
      // The return value travels as an untyped data member, so its runtime type must be one the
      // serializer knows.
      this.ReturnObject = returnObject;
    }
    
    /// <summary>
    /// The return value from the invoked method.
    /// </summary>
    [DataMember]
    public Object ReturnObject;

  }
}
