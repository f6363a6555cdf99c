/*
 * Internal, disposable manager with INotificationService's Subscribe and Unsubscribe signatures,
 * plus Initialize.
 */
namespace FensaFen.EntityModel {
  internal interface INotificationCallbackManager : System.IDisposable {
    void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate);
    void Unsubscribe(UnsubscribeWorkState workstate);
    void Initialize();
  }
}
