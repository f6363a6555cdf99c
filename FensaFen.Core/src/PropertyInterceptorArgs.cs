using System;

namespace FensaFen.Core {

  /// <summary>
  /// Base class for intercepting a property that does not depend on the type
  /// of the property's declaring class.  Source/target objects are <see cref="System.Object"/>
  /// and the property's value is evaluated as <see cref="System.Object"/>
  /// </summary>
  public abstract class PropertyInterceptorArgs : IPropertyInterceptorArgs {

    /// <summary>
    /// Instance of whose property of being intercepted.
    /// </summary>
    public object Instance { get { return ((IPropertyInterceptorArgs) this).Instance; } }

    /// <summary>
    /// Value of the property being intercepted.
    /// </summary>
    public object Value {
      // Instance and Value go through the interface, which the typed subclass implements
      // explicitly, so the object view and the typed view read the same state.
      get { return ((IPropertyInterceptorArgs) this).Value; } 
      // Whatever implements the interface setter may cast the object to its own value type, so an
      // object of the wrong type fails there.
      set { ((IPropertyInterceptorArgs) this).Value = value; } 
    }

    // A subclass that does not implement the interface again reads these: the value is kept here,
    // and the instance is not known.
    object IPropertyInterceptorArgs.Instance { get { return null; } }

    object IPropertyInterceptorArgs.Value { get; set; }

    /// <summary>
    /// Whether the operation that instigated the interceptor should be canceled.
    /// This does not actually cancel the instigating operation, but the actionargs
    /// triage and clean up related to any cancel action.
    /// </summary>
    public virtual bool Cancel { get; set; }

    /// <summary>
    /// User supplied context that is arbitrary.  Use intra-action
    /// to either pass an object into this action from a previous action,
    /// or to pass to the next action in the chain.
    /// </summary>
    public virtual object Tag { get; set; }

    /// <summary>
    /// Action that lets you handle an error thrown from the instigating
    /// operation.
    /// </summary>
    public virtual Action<Exception> ExceptionAction { get; set; }

    /// <summary>
    /// User supplied context that is related to the origin of the interceptor
    /// pipeline.
    /// </summary>
    public virtual object Context { get; protected set; }
  }
}
