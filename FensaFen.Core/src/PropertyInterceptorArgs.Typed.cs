using System;

namespace FensaFen.Core {
  /// <summary>
  /// Base class for intercepting a property that is strongly typed as to
  /// the type of the property's declaring class and the type of the property self.
  /// </summary>
  public class PropertyInterceptorArgs<TInstance, TValue> : PropertyInterceptorArgs, IPropertyInterceptorArgs<TInstance, TValue>, IPropertyInterceptorArgs {
    /// <summary>
    /// When this is set, this object is a typed view over another args object, and all state below
    /// is read and written through it, not through the private fields.
    /// </summary>
    private IPropertyInterceptorArgs _baseArgs;

    private TInstance _instance;
    private TValue _value;
    private Boolean _cancel;
    private Action<Exception> _exceptionAction;
    private Object _tag;
    private object _context;

    /// <summary>
    /// New instance of this interceptor
    /// </summary>
    /// <param name="instance">Instance being intercepted</param>
    /// <param name="context">User supplied context that is related to
    /// contributions to the interceptor pipeline</param>
    public PropertyInterceptorArgs(TInstance instance, Object context) {
      // The constructor writes only the private fields, because _baseArgs is still null at this
      // point.
      Instance = instance;
      Context = context;
    }

    /// <summary>
    /// New covariance interceptor.  Passes state through to the core interceptor object.  This
    /// is used to support shims for <see cref="PropertyInterceptorManager"/> -- it is not
    /// generally used by developers.
    /// </summary>
    /// <param name="args">Most fundamental interceptor in the chain</param>
    public PropertyInterceptorArgs(IPropertyInterceptorArgs args) {
      // The cast throws InvalidCastException if args is not a PropertyInterceptorArgs, and a null
      // args leaves this a standalone args object.
      _baseArgs = (PropertyInterceptorArgs) args;
    }

    /// <summary>
    /// Instance of whose property of being intercepted, strongly typed
    /// as <see cref="System.Object"/>
    /// </summary>
    Object IPropertyInterceptorArgs.Instance { get { return Instance; } }

    /// <summary>
    /// Value of the property being intercepted, strongtly typed as 
    /// <see cref="System.Object"/>
    /// </summary>
    Object IPropertyInterceptorArgs.Value {
      get { return Value; }
      // The unboxing cast throws InvalidCastException when the object is not a TValue, and also
      // when null is passed for a value-type TValue.
      set { Value = (TValue) value; }
    }

    /// <summary>
    /// Instance of whose property of being intercepted.
    /// </summary>
    public TInstance Instance {
      // In the wrapping form the instance is cast from the base args each time, so a mismatched
      // TInstance fails on read, not at construction.
      get { return (_baseArgs == null) ? _instance : (TInstance) _baseArgs.Instance; }
      private set { _instance = value; }
    }

    /// <summary>
    /// Value of the property being intercepted.
    /// </summary>
    public TValue Value {
      // A typed read goes through the base args' object Value, so both views always see the same
      // stored value.
      get { return (_baseArgs == null) ? _value : (TValue) _baseArgs.Value; }
      set {
        if (_baseArgs == null) {
          _value = value;
        } else {
          // This hands the value to the base args' object setter, which does the cast on its side.
          _baseArgs.Value = value;
        }
      }
    }

    /// <summary>
    /// Whether the operation that instigated the interceptor should be canceled.
    /// This does not actually cancel the instigating operation, but the actionargs
    /// triage and clean up related to any cancel action.
    /// </summary>
    public override Boolean Cancel {
      // In the wrapping form, Cancel is shared with the base args, so a cancel set through either
      // view is seen by the other.
      get { return (_baseArgs == null) ? _cancel : _baseArgs.Cancel; }
      set {
        if (_baseArgs == null) {
          _cancel = value;
        } else {
          _baseArgs.Cancel = value;
        }
      }
    }

    /// <summary>
    /// Action that lets you handle an error thrown from the instigating
    /// operation.
    /// </summary>
    public override Action<Exception> ExceptionAction {
      get { return (_baseArgs == null) ? _exceptionAction : _baseArgs.ExceptionAction; }
      set {
        if (_baseArgs == null) {
          _exceptionAction = value;
        } else {
          _baseArgs.ExceptionAction = value;
        }
      }
    }
    /// <summary>
    /// User supplied context that is arbitrary.  Use intra-action
    /// to either pass an object into this action from a previous action,
    /// or to pass to the next action in the chain.
    /// </summary>
    public override Object Tag {
      // Tag is shared with the base args in the same way, which is what lets one action pass a
      // value on to the next.
      get { return (_baseArgs == null) ? _tag : _baseArgs.Tag; }
      set {
        if (_baseArgs == null) {
          _tag = value;
        } else {
          _baseArgs.Tag = value;
        }
      }
    }

    /// <summary>
    /// User supplied context that is related to the origin of the
    /// interceptor pipeline.
    /// </summary>
    public override object Context {
      get { return (_baseArgs == null) ? _context : _baseArgs.Context; }
      // In the wrapping form only the local field is written, and the getter never reads it.
      protected set { _context = value; }
    }

    private IPropertyInterceptorArgs BaseArgs {
      // This returns the object that actually holds the state: the base args when wrapping,
      // otherwise this instance.
      get { return (_baseArgs == null) ? (IPropertyInterceptorArgs) this : _baseArgs; }
    }

    /// <summary>
    /// The original interceptor argument in the chain.
    /// </summary>
    protected IPropertyInterceptorArgs OriginalInterceptorArgs {
      // This is null when the args object was built directly, not as a wrapper.
      get { return _baseArgs; }
    }
  }
}
