using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A Typed version of the <see cref="DataEntityProperty"/>
  /// </summary>
  /// <typeparam name="TInstance"/>
  /// <typeparam name="TValue"/>
  public class DataEntityProperty<TInstance, TValue> : DataEntityProperty, IHasPropertyInterceptors
      where TInstance : class {

    /// <summary>
    /// Constructs the DataEntityProerty
    /// </summary>
    /// <param name="propertyName">The name of this instance property.</param>
    /// <param name="isNullable">Whether the underlying backend database property supports NULL values</param>
    /// <param name="isPartOfKey">Whether the property participates in the key for this entity.</param>
    /// <param name="concurrencyStrategy">Controls the behavior of the concurrency control for this data property.</param>
    /// <param name="isAutoIncrementing">Whether the underlying backend database property is auto-incrementing.</param>
    /// <param name="relatedNavigationPropertyName">The related navigation property.  This is only valid for properties
    /// where the underlying backend data property represents a foreign key.</param>
    /// <param name="isNativeProperty">Whether the property is native to the type where it was declared. True by default. Set to false for a <see cref="DataEntityProperty"/> associated with a complex type.</param>
    public DataEntityProperty(string propertyName, bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy,
        bool isAutoIncrementing, string relatedNavigationPropertyName, bool isNativeProperty = true)
      : base(typeof(TInstance), propertyName,
          typeof(TValue), isNullable, isPartOfKey, concurrencyStrategy,
          isAutoIncrementing, relatedNavigationPropertyName, isNativeProperty) {
      // The getter interceptor's default action reads the raw stored value for the requested
      // version, bypassing interception to avoid recursion.
      GetterInterceptor =
          new PropertyInterceptor<TInstance, TValue, DataEntityPropertyGetInterceptorArgs<TInstance, TValue>>(
            propertyName, PropertyDirection.Output,
            args => args.Value = (TValue)GetValueRaw(args.Instance, args.EntityVersion),
            (instance, context) => new DataEntityPropertyGetInterceptorArgs<TInstance, TValue>(this, instance, context)
          );

      // A read-only property gets a setter whose default action throws, so any set that reaches
      // the interceptor chain fails unless an interceptor handles it.
      if (this.IsReadOnly) {
        SetterInterceptor =
          new PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>>(
            propertyName, PropertyDirection.Input,
            args => SetReadOnlyProperty(args),
            (instance, context) => new DataEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context)
          );
        // Returning here keeps the verifying setter below from replacing the throwing one.
        return;
      }

      SetterInterceptor =
          new PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>>(
            propertyName, PropertyDirection.Input,
            args => SetValueWithVerification(args.Instance, args.Value),
            (instance, context) => new DataEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context)
          );

    }

    /// <summary>
    /// The <see cref="PropertyInterceptor"/> for the getter
    /// </summary>
    public PropertyInterceptor<TInstance, TValue, DataEntityPropertyGetInterceptorArgs<TInstance, TValue>>
        GetterInterceptor { get; private set; }

    /// <summary>
    /// The <see cref="PropertyInterceptor"/> for the setter
    /// </summary>
    public PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>>
        SetterInterceptor { get; private set; }

    /// <summary>
    /// Gets the value of the property from the instance provided.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> from which the value is needed.</param>
    /// <param name="version"></param>
    /// <returns>Returns the value of the property.</returns>
    public override object GetValue(object instance, EntityVersion version) {
      // Throws InvalidCastException when the instance is not a TInstance.
      return GetValue((TInstance)instance, version);
    }

    /// <summary>
    /// Gets the value of the property from the instance provided.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> from which the value is needed.</param>
    public TValue GetValue(TInstance instance) {
      return GetValue(instance, EntityVersion.Default);
    }

    /// <summary/>
    /// <param name="instance"/>
    /// <param name="version"/>
    /// <returns/>
    /// <seealso cref="EntityProperty.GetValue(System.Object)"/>
    public TValue GetValue(TInstance instance, EntityVersion version) {
      // Precedence: serialization in progress, then interception, then a raw read.
      IStructuralObject structObj = ToStructuralObject(instance);
      if (structObj.SerializationContext != null) {
        // During serialization the requested version is ignored and the Current value is always
        // read raw, with no interceptors.
        return (TValue)structObj.GetValueRaw(this, EntityVersion.Current);
      } else if (structObj.EntityGroup.PropertyInterceptionEnabled) {
        return GetterInterceptor.GetValue(instance, version);
      } else {
        return (TValue)structObj.GetValueRaw(this, version);
      }
    }

    /// <summary>
    /// Sets the value of the property.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> on which the set operation is required.</param>
    /// <param name="newValue">The new value of the property to be set.</param>
    public override void SetValue(object instance, object newValue) {
      // A null newValue for a non-nullable TValue throws NullReferenceException from the unboxing
      // cast.
      SetValue((TInstance)instance, (TValue)newValue);
    }

    /// <summary>
    /// Sets the value of the property.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> on which the set operation is required.</param>
    /// <param name="value">The new value of the property to be set.</param>
    public void SetValue(TInstance instance, TValue value) {
      IStructuralObject structObj = ToStructuralObject(instance);
      if (structObj.SerializationContext != null) {
        // While serializing, values are stored raw, with no interceptors, verification or change
        // notification.
        structObj.SetValueRaw(this, value);
      } else if (structObj.EntityGroup.PropertyInterceptionEnabled) {
        SetterInterceptor.SetValue(instance, value);
      } else{
        SetValueWithVerification(instance, value);
      }
    }
    
    private void SetValueWithVerification(TInstance instance, TValue newValue) {
      IStructuralObject structObj = ToStructuralObject(instance);
      // Verification runs only when an engine exists, the engine is enabled and the entity group
      // allows verification.
      if (structObj.VerifierEngine != null && structObj.VerifierEngine.Enabled && 
          structObj.EntityGroup.VerificationEnabled) {
        // A failed pre-verification silently abandons the set, leaving the old value and raising
        // no notification.
        if (!VerifyBefore(structObj, newValue)) return;
        structObj.SetValueWithChangeNotification(this, newValue);
        // Post-verification runs after the value is already stored, so its outcome cannot stop the
        // assignment.
        VerifyAfter(structObj, newValue);
      } else {
        structObj.SetValueWithChangeNotification(this, newValue);
      }
    }

    private IStructuralObject ToStructuralObject(object instance) {
      // Complex objects and entities are wrapped by different aspects. EntityKind decides which
      // one, so an instance of the wrong kind fails on the cast.
      return (this.EntityKind == EntityKind.ComplexObject)
             ? (IStructuralObject)ComplexAspect.Wrap((IComplexObject)instance)
             : (IStructuralObject)EntityAspect.Wrap(instance);
    }

    /// <summary>
    /// Used only by the getter interceptor's default action, which reads directly from the store
    /// without re-entering interception.
    /// </summary>
    private object GetValueRaw(object instance, EntityVersion version) {
      IStructuralObject structObj = ToStructuralObject(instance);
      return structObj.GetValueRaw(this, version);
    }

    private void SetReadOnlyProperty(DataEntityPropertySetInterceptorArgs<TInstance, TValue> setterArgs) {
      throw new Exception("Cannot set property: " + setterArgs.DataEntityProperty.Name + ".  It is a readonly property");
    }

    /// <summary>
    /// Explicit implementations expose the typed interceptors through the non-generic interface.
    /// </summary>
    PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
      get { return GetterInterceptor; }
    }

    PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
      get { return SetterInterceptor; }
    }

  }
}
