/*
 * Carries a SubscribeWorkState as an operation on a new AsyncEventArgs, with its completed action
 * set to null.
 */
namespace FensaFen.EntityModel {
  internal class RegisterCallbackOperation : BaseOperation {
    internal RegisterCallbackOperation(SubscribeWorkState workstate)
      : base(new AsyncEventArgs()) {
      Workstate = workstate;
      CompletedAction = null;
    }
    public SubscribeWorkState Workstate {
      get;
      private set;
    }
  }
}
