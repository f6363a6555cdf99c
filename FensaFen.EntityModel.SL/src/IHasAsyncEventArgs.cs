/*
 * Exposes an AsyncEventArgs and a hook to call once the asynchronous work completes.
 */
namespace FensaFen.EntityModel {
  public interface IHasAsyncEventArgs {
    AsyncEventArgs AsyncArgs { get;  }
    void OnCompleted();
  }
}
