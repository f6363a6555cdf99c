using System;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The result of invoking a server method.
  /// </summary>
  [DataContract]
  public class InvokeServerMethodResult {

    /// <summary/>
    /// <param name="returnObject"/>
    public InvokeServerMethodResult(Object returnObject) {
      // ReturnObject is a public field marked DataMember, so it is serialized directly.
      ReturnObject = returnObject;
    }

    /// <summary>
    /// The object returned by the server method.
    /// </summary>
    [DataMember]
    public Object ReturnObject;

  }
}
