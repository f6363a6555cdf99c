using System;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The <see cref="TypeWrapper"/> that carries a type across the wire when the service uses the
  /// NetDataContractSerializer (a WCF known type, see <see cref="KnownTypeHelper"/>).
  /// </summary>
  [DataContract]
  public class NDCSTypeWrapper : TypeWrapper {

    /// <summary>
    /// Wraps a type.
    /// </summary>
    public NDCSTypeWrapper(Type type)
      : base(type) {
    }
  }
}
