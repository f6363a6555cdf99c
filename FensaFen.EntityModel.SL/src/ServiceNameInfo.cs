/*
 * Data contract carrying one entity server name.
 */
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public class ServiceNameInfo {
    
    [DataMember]
    public string EntityServerName {get; set;}
  }
}
