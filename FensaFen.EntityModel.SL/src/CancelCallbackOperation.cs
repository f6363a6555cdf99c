/*
 * Carries an UnsubscribeWorkState as an operation built on a new AsyncEventArgs instance.
 */
namespace FensaFen.EntityModel {
  internal class CancelCallbackOperation : BaseOperation {
    internal CancelCallbackOperation(UnsubscribeWorkState workstate)
      : base(new AsyncEventArgs()) {
      Workstate = workstate;
    }
    public UnsubscribeWorkState Workstate {
      get;
      private set;
    }
  }
}
