/*
 * Holds a message's text, sender and local creation time as a serializable data-contract type.
 */
namespace DALModel {
  using System;
  using System.Linq;
  using System.Runtime.Serialization;
  using FensaFen.EntityModel;

  [DataContract]
  public class MessageInfo : IKnownType {

    public MessageInfo(string msg, string from) {
      Message = msg;
      Sender = from;
      // Local clock time, which Messenger compares with each listener's cutoff to pick messages to
      // forward.
      TimeSent = DateTime.Now;
    }

    [DataMember]
    public string Message { get; set; }
    [DataMember]
    public string Sender { get; set; }
    [DataMember]
    public DateTime TimeSent { get; set; }

  }

}
