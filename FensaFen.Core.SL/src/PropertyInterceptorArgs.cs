using System;

using FensaFen.Core;

namespace FensaFen.Core {

  /// <summary>
  /// Args used to intercept a property value change. See <see cref="EntityAction.BeganPropertyChange"/>.
  /// </summary>
  public abstract class PropertyInterceptorArgs : IPropertyInterceptorArgs {

    /// <summary>
    /// The instance being updated. This is equivalent to <see cref="Instance"/> but easier to use and strongly typed.
    /// </summary>
    public Object Instance { get { return ((IPropertyInterceptorArgs)this).Instance; } }

    /// <summary>
    /// The value of the property.
    /// </summary>
    public Object Value {
      // Both accessors forward to the explicit interface implementation, which a derived class
      // supplies; one that does not gets the one below, which keeps the value here.
      get { return ((IPropertyInterceptorArgs)this).Value; }
      set { ((IPropertyInterceptorArgs)this).Value = value; }
    }

    Object IPropertyInterceptorArgs.Instance { get { return null; } }

    Object IPropertyInterceptorArgs.Value { get; set; }

    /// <summary>
    /// Whether the action (just) taken should be cancelled.
    /// </summary>
    public virtual bool Cancel { get; set; }


    /// <summary>
    /// Custom data passed to the interceptor delegate.
    /// </summary>
    public virtual object Tag { get; set; }

    /// <summary>
    /// An optional Action that will be executed if an Exception is thrown as part of an
    /// entity interceptor action. If this value is null, any exception thrown by the target
    /// action will rethrown immediately within the interceptor action.
    /// <para>
    /// This can be used to perform cleanup.
    /// </para>
    /// </summary>
    /// <remarks>
    /// NOTE: this action is NOT invoked if the exception is thrown as the result of the setter call
    /// actually going throught An exception from the setter call would be an expected exception,
    /// where as this action can be used should an unexpected exception occur.
    /// </remarks>
    public virtual Action<Exception> ExceptionAction { get; set; }

    /// <summary>
    /// Context information for the action. 
    /// This property will, at different times, refer to either the EntityQuery or one of the entity validation contexts.
    /// </summary>
    public virtual Object Context { get; protected set; }

    /// <summary>
    ///<see cref="PropertyInterceptorArgs"/> constructor.
    /// </summary>
    protected PropertyInterceptorArgs() {
    }

  }


}
