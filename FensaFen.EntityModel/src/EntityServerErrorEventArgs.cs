using System;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Provides infomation about the exception that occurred.
  /// </summary>
  [Serializable]
  public class EntityServerErrorEventArgs : EventArgs
  {
    private EntityServerException mException;
    /// <summary>
    /// Starts false. A handler sets it to true to mark the exception as handled.
    /// </summary>
    private bool mHandled = false;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pException">The exception being raised.</param>
    public EntityServerErrorEventArgs(EntityServerException pException)
    {
      // The exception is stored as given. Null is not rejected.
      mException = pException;
    }

    /// <summary>
    /// Gets the EntityServerException associated with this event.
    /// </summary>
    public EntityServerException Exception
    {
      get { return mException; }
    }

    /// <summary>
    /// Gets of sets whether this event has been handled or No rethrow the associated exception.
    /// <para>The default is false. Set this to false if the exception is unresolvable and the
    /// UnitOfWork or retry should no be attempted.</para>
    /// </summary>
    public bool Handled
    {
      get { return mHandled; }
      set { mHandled = value; }
    }
  }
}
