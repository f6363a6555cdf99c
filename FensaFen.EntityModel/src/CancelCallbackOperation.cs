/*
 * Wraps an UnsubscribeWorkState in an operation built on new AsyncEventArgs and exposes it
 * read-only as Workstate.
 */
namespace FensaFen.EntityModel
{
  internal class CancelCallbackOperation : BaseOperation
  {
    #region Constructors

    internal CancelCallbackOperation(UnsubscribeWorkState workstate) : base(new AsyncEventArgs()) {
      Workstate = workstate;
    }

    public UnsubscribeWorkState Workstate { get; private set; }

    #endregion
  }
}
