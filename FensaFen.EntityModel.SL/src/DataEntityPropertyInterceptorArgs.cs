/*
 * Holds the arguments passed to property interceptors for data entity properties, with a shared
 * base and get and set variants. Each object is built either from a property, instance and
 * context, or by wrapping another interceptor args object. When wrapping, the constructors check
 * the interfaces of the wrapped object and throw if one is missing. Property getters then read
 * from OriginalInterceptorArgs whenever it is set, and fall back to local state otherwise.
 */
using System;

namespace FensaFen.EntityModel {

  using FensaFen.Core;

  /// <exclude/>
  public abstract class DataEntityPropertyInterceptorArgs<TInstance, TValue> :
    PropertyInterceptorArgs<TInstance, TValue>, IDataEntityPropertyInterceptorArgs {

    DataEntityProperty _entityProperty;

    /// <exclude/>
    public DataEntityPropertyInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, object context)
      : base(instance, context) {

      DataEntityProperty = entityProperty;

    }

    /// <exclude/>
    public DataEntityPropertyInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      if (!(args is IDataEntityPropertyInterceptorArgs)) {
        throw new Exception(String.Concat("Error with DataEntityProperty: Unable to coerce type: ", args.GetType(), " into type: IDataEntityPropertyInterceptorArgs"));
      }

    }

    /// <exclude/>
    public DataEntityProperty DataEntityProperty {
      get {
        // With no wrapped args, this returns the property stored by the first constructor;
        // otherwise it returns the wrapped args' property.
        if (OriginalInterceptorArgs == null) return _entityProperty;
        var args = (IDataEntityPropertyInterceptorArgs)OriginalInterceptorArgs;
        return args.DataEntityProperty;
      }
      private set { _entityProperty = value; }
    }

    /// <summary>
    /// The explicit implementation gives callers typed against IEntityPropertyInterceptorArgs the
    /// same property.
    /// </summary>
    EntityProperty IEntityPropertyInterceptorArgs.EntityProperty { get { return DataEntityProperty; } }

  }

  /// <exclude/>
  public class DataEntityPropertyGetInterceptorArgs<TInstance, TResult> :
    DataEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertyGetInterceptorArgs {

    /// <exclude/>
    public DataEntityPropertyGetInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, object context)
      : base(entityProperty, instance, context) { }

    /// <exclude/>
    public DataEntityPropertyGetInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      // The base constructor already checked for IDataEntityPropertyInterceptorArgs; get-args must
      // also support the get interface, because EntityVersion casts to it.
      if (!(args is IEntityPropertyGetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IEntityPropertyInterceptorArgs");
      }
    }

    /// <exclude/>
    new public EntityVersion EntityVersion {
      get {
        if (OriginalInterceptorArgs == null) {
          // Context is read as the version, so a null Context gives default(EntityVersion), and a
          // Context of another type fails the cast.
          return (EntityVersion)(Context ?? default(EntityVersion));
        } else {
          var args = (IEntityPropertyGetInterceptorArgs)OriginalInterceptorArgs;
          return args.EntityVersion;
        }
      }
    }

  }

  /// <exclude/>
  public class DataEntityPropertySetInterceptorArgs<TInstance, TResult> :
    DataEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertySetInterceptorArgs {

    /// <exclude/>
    public DataEntityPropertySetInterceptorArgs(DataEntityProperty entityProperty, TInstance instance, object context)
      : base(entityProperty, instance, context) { }

    /// <exclude/>
    public DataEntityPropertySetInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      // Set-args must likewise support the set interface on top of the base check.
      if (!(args is IEntityPropertySetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IDataEntityPropertySetInterceptorArgs");
      }

    }

  }


}
