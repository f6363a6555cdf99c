/*
 * Supplies interceptor argument types for navigation properties: a shared base that carries the
 * NavigationEntityProperty and exposes it through the general entity-property interface, plus get
 * and set variants. Args can be built either from a property, instance and context, or by wrapping
 * existing args. When OriginalInterceptorArgs is set, the property is read from those args rather
 * than from the stored field. The wrapping constructors throw if the given args lack the matching
 * interface.
 */
using System.Linq.Expressions;
using FensaFen.Core;
using System;

namespace FensaFen.EntityModel {
  public abstract class NavigationEntityPropertyInterceptorArgs<TInstance, TValue> : PropertyInterceptorArgs<TInstance, TValue>, INavigationEntityPropertyInterceptorArgs {
    private NavigationEntityProperty _entityProperty;
    public NavigationEntityPropertyInterceptorArgs(NavigationEntityProperty entityProperty, TInstance instance, object context)
      : base(instance, context) {
        NavigationEntityProperty = entityProperty;
    }

    /// <summary>
    /// This constructor never sets _entityProperty, so the getter finds the property through
    /// OriginalInterceptorArgs.
    /// </summary>
    public NavigationEntityPropertyInterceptorArgs(IPropertyInterceptorArgs args) : base(args) {
      if (!(args is INavigationEntityPropertyInterceptorArgs)) {
        throw new Exception("args is not a subtype of IEntityPropertyGetInterceptorArgs");
      }
    }
    public NavigationEntityProperty NavigationEntityProperty {
      get {
        if (OriginalInterceptorArgs == null) {
          return _entityProperty;
        }
        var args = (INavigationEntityPropertyInterceptorArgs)OriginalInterceptorArgs;
        return args.NavigationEntityProperty;
      }
      private set {
        _entityProperty = value; 
      }
    }

    // IEntityPropertyInterceptorArgs Implemetation
    EntityProperty IEntityPropertyInterceptorArgs.EntityProperty {
      // Lets callers that only know IEntityPropertyInterceptorArgs see the navigation property as
      // a plain EntityProperty.
      get { return NavigationEntityProperty; }
    }
  }

  public class NavigationEntityPropertyGetInterceptorArgs<TInstance, TResult>
    : NavigationEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertyGetInterceptorArgs {

    public NavigationEntityPropertyGetInterceptorArgs(NavigationEntityProperty entityProperty, TInstance instance, Object context)
      : base(entityProperty, instance, context) {
    }

    public NavigationEntityPropertyGetInterceptorArgs(IPropertyInterceptorArgs args) : base(args) {
      if (!(args is IEntityPropertyGetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IEntityPropertyGetInterceptorArgs");
      }
    }
    /// <summary>
    /// Context is cast to EntityVersion, and a null Context falls back to Current.
    /// </summary>
    public EntityVersion EntityVersion {
      get {
        if (Context == null) {
          return EntityVersion.Current;
        } else {
          return (EntityVersion)Context;
        }
      }
    }
  }

  public class NavigationEntityPropertySetInterceptorArgs<TInstance, TResult>
  : NavigationEntityPropertyInterceptorArgs<TInstance, TResult>, IEntityPropertySetInterceptorArgs {

    public NavigationEntityPropertySetInterceptorArgs(NavigationEntityProperty entityProperty, TInstance instance, object context)
      : base(entityProperty, instance, context) {
    }

    public NavigationEntityPropertySetInterceptorArgs(IPropertyInterceptorArgs args)
      : base(args) {
      if (!(args is IEntityPropertySetInterceptorArgs)) {
        throw new Exception("args is not a subtype of IEntityPropertySetInterceptorArgs");
      }
    }
  }
}
