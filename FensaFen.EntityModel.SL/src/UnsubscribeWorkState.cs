/*
 * Carries an unsubscribe request's user token as a data member; ServiceCallback stays local and is
 * not serialized.
 */
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public class UnsubscribeWorkState {
    internal UnsubscribeWorkState(object userState) {
      this.UserToken = userState;
    }

    [DataMember]
    public object UserToken {get;set;}
    internal INotificationServiceCallback ServiceCallback {get;set;}
  }
}
