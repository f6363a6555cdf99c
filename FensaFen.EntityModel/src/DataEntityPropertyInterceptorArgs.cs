using System;
using FensaFen.Core;
using FensaFen.Validation;
namespace FensaFen.EntityModel {
    /// <summary>
  /// Base class for data Property Interceptors
    /// </summary>
  /// <typeparam name="TInstance">Instance type</typeparam>
  /// <typeparam name="TValue">Property type</typeparam>
  public abstract class DataEntityPropertyInterceptorArgs<TInstance, TValue> : PropertyInterceptorArgs<TInstance, TValue>, IDataEntityPropertyInterceptorArgs {
    private DataEntityProperty _entityProperty;

    /// <summary>
    /// Constructor for data Property Interceptor
    /// </summary>
    /// <param name="entityProperty">Underlying data EntityProperty</param>
    /// <param name="instance">Instance type</param>
    /// <param name="context">Context object</param>
    public DataEntityPropertyInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, Object context) : base(instance, context) {
      DataEntityProperty = entityProperty;
    }

    /// <summary>
    /// Constructor of Interceptor Args
    /// </summary>
    /// <param name="args">Previous interceptor args</param>
    public DataEntityPropertyInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      // The check runs after the base constructor has already stored args, so a mismatched type
      // fails only after base initialisation.
      if (!(args is IDataEntityPropertyInterceptorArgs)) {
        throw new Exception("Error with DataEntityProperty: Unable to coerce type: " + args.GetType() + " into type: IDataEntityPropertyInterceptorArgs");
      }
    }
    /// <summary>
    /// Property interceptor underlying DataEntityProperty
    /// </summary>
    public DataEntityProperty DataEntityProperty {
      get {
        // When these args wrap earlier args, the property comes from the original args, and the
        // value given at construction is ignored. That makes a chain report the first property.
        if (OriginalInterceptorArgs == null) {
          return _entityProperty;
        }
        IDataEntityPropertyInterceptorArgs entityArgs = (IDataEntityPropertyInterceptorArgs)OriginalInterceptorArgs;
        return entityArgs.DataEntityProperty;
      }
      private set { _entityProperty = value; }
    }
    EntityProperty IEntityPropertyInterceptorArgs.EntityProperty {
      get { return DataEntityProperty; }
    }

  }
  /// <summary>
  /// Interceptor triggered on gets
  /// </summary>
  /// <typeparam name="TInstance">Owning instance type</typeparam>
  /// <typeparam name="TResult">Property type</typeparam>
  public class DataEntityPropertyGetInterceptorArgs<TInstance, TResult> : DataEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertyGetInterceptorArgs {

    /// <summary>
    /// Constructor of Interceptor Args
    /// </summary>
    /// <param name="entityProperty">EntityProperty</param>
    /// <param name="instance">Property type</param>
    /// <param name="context">Context object</param>
    public DataEntityPropertyGetInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, Object context)
      : base(entityProperty, instance, context) {
    }

    /// <summary>
    /// Constructor of Interceptor Args
    /// </summary>
    /// <param name="args">Previous interceptor args</param>
    public DataEntityPropertyGetInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      if (!(args is IEntityPropertyGetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IEntityPropertyInterceptorArgs");
      }
    }
    /// <summary>
    /// Version of data being retrieved
    /// </summary>
    public EntityVersion EntityVersion {
      get {
        if (OriginalInterceptorArgs == null) {
          // When not chained, Context carries the requested version, and a null Context means the
          // default EntityVersion. A non-null Context of another type makes the cast throw.
          return (EntityVersion)(Context ?? default(EntityVersion));
        } else {
          return ((IEntityPropertyGetInterceptorArgs)OriginalInterceptorArgs).EntityVersion;
        }
      }
    }
  }
  /// <summary>
  /// Interceptor triggered on sets
  /// </summary>
  /// <typeparam name="TInstance">Owning instance type</typeparam>
  /// <typeparam name="TResult">Property type</typeparam>
  public class DataEntityPropertySetInterceptorArgs<TInstance, TResult> : DataEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertySetInterceptorArgs {

    /// <summary>
    /// Constructor of Interceptor Args
    /// </summary>
    /// <param name="entityProperty">EntityProperty</param>
    /// <param name="instance">Property type</param>
    /// <param name="context">Context object</param>
    public DataEntityPropertySetInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, Object context)
      : base(entityProperty, instance, context) {
    }

    /// <summary>
    /// Constructor of Interceptor Args
    /// </summary>
    /// <param name="args">Previous interceptor args</param>
    public DataEntityPropertySetInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      if (!(args is IEntityPropertySetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IDataEntityPropertySetInterceptorArgs");
      }
    }
  }

}
