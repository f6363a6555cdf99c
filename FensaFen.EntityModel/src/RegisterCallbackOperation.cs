/*
 * Wraps a SubscribeWorkState in an operation built on new AsyncEventArgs and clears
 * CompletedAction when it is constructed.
 */
namespace FensaFen.EntityModel
{
  internal class RegisterCallbackOperation : BaseOperation
  {
    #region Constructors

    internal RegisterCallbackOperation(SubscribeWorkState workstate) : base(new AsyncEventArgs()) {
      Workstate = workstate;
      CompletedAction = null;
    }

    public SubscribeWorkState Workstate { get; private set; }

    #endregion

  }
}
