using System.Runtime.Serialization;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Used to pass no-longer temporary keyvalues to the server for rekeying.
  /// </summary>
  [DataContract]
  public class IdFixupWorkState {
    /// <summary>
    /// Temporary ids to be replaced by real keys on the server, together with the mapping and
    /// session.
    /// </summary>
    [DataMember]
    internal UniqueIdCollection TempIds { get; set; }
    [DataMember]
    internal UniqueIdMap TempIdMap { get; set; }
    [DataMember]
    internal SessionBundle SessionBundle { get; set; }
  }
}
