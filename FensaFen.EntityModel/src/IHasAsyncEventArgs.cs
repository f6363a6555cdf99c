/*
 * Exposes an AsyncEventArgs instance and an OnCompleted method.
 */
namespace FensaFen.EntityModel {
  public interface IHasAsyncEventArgs {
    AsyncEventArgs AsyncArgs { get; }
    void OnCompleted();
  }
}
