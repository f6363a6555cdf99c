using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  ///   Composite work state transmitted to an IdFixupService.
  /// </summary>
  [DataContract]
  public class IdFixupWorkState {

    /// <summary>
    /// Members are internal but still serialized, since DataMember works on non-public members.
    /// </summary>
    [DataMember]
    internal UniqueIdCollection TempIds { get; set; }

    [DataMember]
    internal UniqueIdMap TempIdMap { get; set; }

    [DataMember]
    internal SessionBundle SessionBundle { get; set; }
  }
}
