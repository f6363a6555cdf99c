/*
 * Describes one scalar or complex-typed property of an entity type and routes reads and writes on
 * instances through raw storage, property interceptors or verified, change-notifying writes. The
 * non-generic base holds the key, concurrency and auto-increment flags and computes a default
 * value when it is constructed. Create reflects over the generic subclass, whose constructor
 * builds a getter and a setter interceptor. Its GetValue and SetValue first wrap the instance as a
 * structural object, then go straight to raw storage while a serialization context is set, use the
 * interceptors when the entity group enables interception, and otherwise read raw or write with
 * verification. The surrogate serializes metadata from a live property and rebuilds a property
 * from deserialized fields.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

using FensaFen.Core;

namespace FensaFen.EntityModel
{

  /// <summary>
  ///   Abstract base class to facilitate extensibility around undefined <see cref="DataEntityProperty"/> TValues.
  /// </summary>
  public abstract class DataEntityProperty : EntityProperty {

    /// <summary>
    /// Closes DataEntityProperty&lt;,&gt; over entityType and dataType and invokes its
    /// five-argument public constructor through Activator, so the argument order here must match
    /// that constructor; for example entityType Customer with dataType int yields a
    /// DataEntityProperty&lt;Customer, int&gt;.
    /// </summary>
    new public static DataEntityProperty Create( Type entityType, string propertyName, Type dataType,
      bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy, bool isAutoIncrementing) {

      Type genericPropertyType = typeof(DataEntityProperty<,>).MakeGenericType(entityType, dataType);
      return (DataEntityProperty)Activator.CreateInstance(genericPropertyType,
        propertyName, isNullable, isPartOfKey, concurrencyStrategy, isAutoIncrementing);
        
    }

    /// <summary>
    /// Delegates to the full constructor with isNativeProperty set to true.
    /// </summary>
    protected DataEntityProperty( Type entityType, string propertyName, Type dataType,
      bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy, bool isAutoIncrementing)
      : this(entityType, propertyName, dataType, isNullable, isPartOfKey, concurrencyStrategy, isAutoIncrementing, true) {

    }
    /// <summary>
    /// Backing field for Ordinal; the value -1 makes the getter call GetEntityProperties for the
    /// entity type before returning.
    /// </summary>
    internal int _ordinal;

    System.Collections.Generic.List<DataEntityProperty> _subclassProperties = new System.Collections.Generic.List<DataEntityProperty>();  // not public - internal to entity model.
    /// <summary>
    /// IsComplexType must be set before UpdateDefaultValue runs, because that method uses it to
    /// choose between a ComplexObject default and a plain type default; DataType and IsNullable
    /// come from the base constructor.
    /// </summary>
    protected DataEntityProperty( Type entityType, string propertyName, Type dataType,
      bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy, bool isAutoIncrementing, bool isNativeProperty)
      : base(entityType, propertyName, dataType, isNullable) {
      this.IsPartOfKey = isPartOfKey;
      this.ConcurrencyStrategy = concurrencyStrategy;
      this.IsAutoIncrementing = isAutoIncrementing;
      this.IsComplexType = typeof(ComplexObject).IsAssignableFrom(this.DataType);
      this.Ordinal = -1;
      this.IsNativeProperty = isNativeProperty;
      // Runs last because it reads IsComplexType, IsNullable, DataType and PropertyInfo, all
      // assigned above.
      this.UpdateDefaultValue();
    }

    /// <summary>
    /// A DefaultValueAttribute takes precedence. Its value is converted to the underlying
    /// non-nullable type using the invariant culture, so a string such as "1.5" parses the same
    /// on every machine. For example, the attribute value "3" on an int? property becomes
    /// the int 3.
    /// </summary>
    private void UpdateDefaultValue() {
      if (this.PropertyInfo != null) {
        DefaultValueAttribute defaultAttr = this.PropertyInfo.GetAttribute<DefaultValueAttribute>();
        if (defaultAttr != null) {
          // Convert.ChangeType throws if the attribute value cannot be converted to the target
          // type, so a bad attribute value fails construction of the property.
          this.DefaultValue = Convert.ChangeType(defaultAttr.Value, this.DataType.GetNonNullableType(), System.Globalization.CultureInfo.InvariantCulture);
          return;
        }
      }

      // A complex-typed property gets a ComplexObject built by ComplexObject.Create with a null
      // first argument and this property.
      if (this.IsComplexType) {
        var ce = ComplexObject.Create(null, this);
        this.DefaultValue = ce;
      } else {
        // Nullable properties default to null; others take EntityMetadata.GetDefaultValue for the
        // data type.
        this.DefaultValue = this.IsNullable ? null : EntityMetadata.GetDefaultValue(this.DataType);
      }
    }

    /// <summary>
    /// The position is resolved lazily: while it is still -1, a read first calls
    /// GetEntityProperties for the owning entity type.
    /// </summary>
    public int Ordinal {
      get {
        if (_ordinal == -1) GetEntityProperties(this.EntityType);
        return _ordinal;
      }
      protected internal set {
        _ordinal = value;
      }
    }

    public bool IsPartOfKey {
      get;
      protected set;
    }

    public ConcurrencyStrategy ConcurrencyStrategy {
      get;
      protected set;
    }

    /// <summary>
    /// True for every concurrency strategy except None.
    /// </summary>
    public bool IsConcurrencyProperty {
      get {
        return this.ConcurrencyStrategy != FensaFen.EntityModel.ConcurrencyStrategy.None;
      }
    }

    /// <summary>
    /// The untyped single-argument read always asks for EntityVersion.Default.
    /// </summary>
    public override object GetValue(object instance) {
      return GetValue(instance, EntityVersion.Default);
    }

    public bool IsAutoIncrementing {
      get;
      protected internal set;
    }

    public abstract bool IsForeignKeyProperty {
      get;
    }

    /// <summary>
    /// Associated navigation property - will only be present if this
    /// property is a fk property.
    /// </summary>
    internal abstract NavigationEntityProperty RelatedNavEntityProperty {
      get;
    }

    /// <summary>
    /// Default  value for the associated property.
    /// </summary>
    public object DefaultValue {
      get;
      set;
    }

    /// <summary>
    ///   Whether the type of property is a complex type.   True only for data properties whose data type is a complex type.
    /// </summary>
    public bool IsComplexType {
      get;
      protected set;
    }

    /// <summary>
    ///   Whether the property is a property defined as privately serialized on the backing store type.
    /// </summary>
    public bool IsNativeProperty {
      get;
      protected set;
    }

    public abstract object GetValue(object instance, EntityVersion version);

    // so can pass an entityGroup without adding a dependency on EG to the class itself
    internal DataEntityProperty GetMatchingProperty(EntityGroup entityGroup) {
      return GetMatchingProperty(entityGroup.EntityMetadata);
    }

    /// <summary>
    /// Returns this property whatever metadata is passed; the EntityGroup overload only forwards
    /// the group's EntityMetadata here.
    /// </summary>
    internal DataEntityProperty GetMatchingProperty(EntityMetadata metadata) {
      return this;
    }

  }

  
  /// <summary>
  /// Typed property for entity type TInstance and value type TValue; each instance owns its own
  /// getter and setter interceptor, built once in the constructor and never replaced afterwards.
  /// </summary>
  public class DataEntityProperty<TInstance, TValue> : DataEntityProperty , IHasPropertyInterceptors
        where TInstance : class {

    public DataEntityProperty( string propertyName, bool isNullable, bool isPartOfKey,
        ConcurrencyStrategy concurrencyStrategy, bool isAutoIncrementing)
        : this(propertyName, isNullable, isPartOfKey, concurrencyStrategy, isAutoIncrementing, true) {
    }

    public DataEntityProperty( string propertyName, bool isNullable, bool isPartOfKey,
        ConcurrencyStrategy concurrencyStrategy, bool isAutoIncrementing, bool isNativeProperty)
        : base(typeof(TInstance), propertyName, typeof(TValue),
              isNullable, isPartOfKey, concurrencyStrategy, isAutoIncrementing, isNativeProperty) {

      // Create the Getter Interceptor
      this.GetterInterceptor = new PropertyInterceptor<TInstance, TValue, DataEntityPropertyGetInterceptorArgs<TInstance, TValue>>(
          propertyName, PropertyDirection.Getter,
          args => args.Value = (TValue)GetValueRaw(args.Instance, args.EntityVersion),
          (instance, context) => new DataEntityPropertyGetInterceptorArgs<TInstance, TValue>(this, instance, context) );

      // Create the Setter Interceptor
      if (this.IsReadOnly) {
        // For a read-only property the setter interceptor's action throws, so any write made while
        // interception is enabled fails with the property name in the message.
        this.SetterInterceptor = new PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>>(
            propertyName, PropertyDirection.Setter, args => SetReadOnlyProperty(args), 
            (instance, context) => new DataEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context) );
      } else {
        // Otherwise the setter interceptor's action is SetValueWithVerification, the same path
        // SetValue takes when interception is off.
        this.SetterInterceptor = new PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>>(
            propertyName, PropertyDirection.Setter, 
            args => SetValueWithVerification(args.Instance, args.Value),
            (instance, context) => new DataEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context) );
      }
    }

    #region Public property accessors

    public PropertyInterceptor<TInstance, TValue, DataEntityPropertyGetInterceptorArgs<TInstance, TValue>> GetterInterceptor {
        get;
        private set;
    }

    public PropertyInterceptor<TInstance, TValue, DataEntityPropertySetInterceptorArgs<TInstance, TValue>> SetterInterceptor {
        get;
        private set;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Untyped entry point; the cast throws InvalidCastException if the instance is not a
    /// TInstance.
    /// </summary>
    public override object GetValue(object instance, EntityVersion version) {
      return GetValue((TInstance) instance, version);
    }

    public TValue GetValue( TInstance instance) {
      return GetValue(instance, EntityVersion.Default);
    }

    /// <summary>
    /// Serialization is checked first: while a serialization context is set, the Current version is
    /// returned whatever version was asked for (a request for Original still yields Current) and no
    /// interceptor runs.
    /// </summary>
    public TValue GetValue( TInstance instance, EntityVersion version) {
      var targetInstance = this.ToStructuralObject(instance);
      if (targetInstance.SerializationContext != null) {         // short circuit during entire serialization OR deserialization process.
        return (TValue)targetInstance.GetValueRaw(this, EntityVersion.Current);
      }
      // With interception enabled, the read goes through GetterInterceptor with the unwrapped
      // instance; its action falls back to GetValueRaw for the requested version.
      if (targetInstance.EntityGroup.PropertyInterceptionEnabled) {
        return this.GetterInterceptor.GetValue(instance, version);
      } else {
        return (TValue)targetInstance.GetValueRaw(this, version);
      }
    }

    public override void SetValue(object instance, object newValue) {
      // Both casts throw if the instance or the value has the wrong type; a null value only passes
      // the cast when TValue is a reference or nullable type.
      SetValue( (TInstance) instance, (TValue) newValue);
    }

    /// <summary>
    /// During serialization the value is stored raw, with neither verification nor change
    /// notification; otherwise the setter interceptor or SetValueWithVerification performs the
    /// write.
    /// </summary>
    public void SetValue( TInstance instance, TValue value) {
      var targetInstance = this.ToStructuralObject(instance);
      if (targetInstance.SerializationContext != null) {         // shortcircuit during entire serialization OR deserialization process.
        targetInstance.SetValueRaw(this, value);
      } else if (targetInstance.EntityGroup.PropertyInterceptionEnabled) {
        this.SetterInterceptor.SetValue(instance, value);
      } else {
        SetValueWithVerification(instance, value);
      }

    }

    #endregion

    /// <summary>
    /// Verification runs only when the instance has a verifier engine, that engine is enabled and
    /// the entity group enables verification; if VerifyBefore returns false the value is not
    /// written at all, and VerifyAfter runs after the write with its result unused here.
    /// </summary>
    private void SetValueWithVerification(TInstance instance, TValue newValue) {
      var targetInstance = this.ToStructuralObject(instance);
      if (targetInstance.VerifierEngine != null && targetInstance.VerifierEngine.Enabled
        && targetInstance.EntityGroup.VerificationEnabled) {
        if (!this.VerifyBefore(targetInstance, newValue)) {
          return;
        }
        targetInstance.SetValueWithChangeNotification(this, newValue);
        this.VerifyAfter(targetInstance, newValue);
      } else {
        targetInstance.SetValueWithChangeNotification(this, newValue);
      }
    }

    /// <summary>
    /// Complex objects are cast directly to IStructuralObject, while entities are wrapped through
    /// EntityWrapper.Wrap; every read and write path starts here.
    /// </summary>
    private IStructuralObject ToStructuralObject(Object instance) {
      if (this.EntityKind == EntityKind.ComplexObject) {
        return (IStructuralObject)instance;
      } else {
        return EntityWrapper.Wrap(instance);
      }
    }

    /// <summary>
    /// The answer is cached in IsFkPropValue, so the ForeignKeyAttribute is read at most once; when
    /// present, the navigation property it names is looked up on EntityType and stored as a side
    /// effect.
    /// </summary>
    public override bool IsForeignKeyProperty {
      get {
        if (IsFkPropValue == null) {
          var relAttr = PropertyInfo.GetAttribute<ForeignKeyAttribute>();
          if (relAttr == null) {
            IsFkPropValue = false;
          } else {
            // The cast throws if the named property exists but is not a navigation property.
            _relatedNavEntityProperty = (NavigationEntityProperty) EntityProperty.GetEntityProperty(this.EntityType, relAttr.RelatedNavigationPropertyName);
            IsFkPropValue = true;
          }
        }
        return IsFkPropValue.Value;
      }
    }
    Nullable<Boolean> IsFkPropValue;

    /// <summary>
    /// Reading IsForeignKeyProperty is needed only for its side effect of filling
    /// _relatedNavEntityProperty; the result is null for a property that is not a foreign key.
    /// </summary>
    internal override NavigationEntityProperty RelatedNavEntityProperty {
      get {
        // will set the _relatedNavEntityProperty if a fk.
        var isForeignKey = this.IsForeignKeyProperty;
        return _relatedNavEntityProperty;
      }
    }
    NavigationEntityProperty _relatedNavEntityProperty;

    private object GetValueRaw( object instance, EntityVersion version) {
      var targetInstance = this.ToStructuralObject(instance);
      return targetInstance.GetValueRaw(this, version);
    }

    private void SetReadOnlyProperty(DataEntityPropertySetInterceptorArgs<TInstance, TValue> setterArgs) {
      throw new Exception("Cannot set property: " + setterArgs.DataEntityProperty.Name + ".  It is a readonly property");
    }

    #region IHasPropertyInterceptors members

    /// <summary>
    /// Explicit interface members expose the typed interceptors as the untyped PropertyInterceptor
    /// base.
    /// </summary>
    PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
        get { return this.GetterInterceptor; }
    }

    PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
        get { return this.SetterInterceptor; }
    }

    #endregion
  }

  
  /// <summary>
  /// Non-instance specific details for a DataEntityProperty that are available in the SL environment.
  /// </summary>
  [DataContract]
  public class DataEntityPropertySurrogate {
    /// <summary>
    /// Getters read from _property, used when serializing a live property; setters store into the
    /// private fields below, used when deserializing, so a deserialized surrogate has a null
    /// _property until ToDataEntityProperty runs.
    /// </summary>
    private DataEntityProperty _property;
    private Type _entityType;
    private string _name;
    private Type _dataType;
    private bool _isNullable;
    private bool _isPartOfKey;
    private ConcurrencyStrategy _strategy;
    private bool _isAutoIncrementing;
    private int _ordinal;

    internal DataEntityPropertySurrogate(DataEntityProperty property) {
      _property = property;
    }

    /// <summary>
    /// Returns the wrapped property if there is one; otherwise builds DataEntityProperty&lt;,&gt;
    /// from the deserialized types and flags and caches it.
    /// </summary>
    internal DataEntityProperty ToDataEntityProperty() {
      if (_property != null) return _property;

      _property = (DataEntityProperty) TypeFns.ConstructGenericInstance(typeof(DataEntityProperty<,>), new Type[] { _entityType, _dataType},
        new Object[]{ _name, _isNullable, _isPartOfKey, _strategy, _isAutoIncrementing});
      // Sets the transferred position so the rebuilt property keeps it instead of the -1 its
      // constructor assigns.
      _property.Ordinal = _ordinal;

      return _property;
    }

    /// <summary>
    /// The entity type is sent as an ITypeWrapper; the setter keeps only its Type.
    /// </summary>
    [DataMember]
    public ITypeWrapper EntityTypeWrapper {
      get {
        return _property.EntityType.CreateTypeWrapper();
      }
      set {
        _entityType = value.Type;
      }
    }

    [DataMember]
    public string Name {
      get {
        return _property.Name;
      }
      set {
        _name = value;
      }
    }

    [DataMember]
    public ITypeWrapper DataTypeWrapper {
      get {
        return _property.DataType.CreateTypeWrapper();
      }
      set {
        _dataType = value.Type;
      }
    }

    [DataMember]
    public bool IsNullable {
      get {
        return _property.IsNullable;
      }
      set {
        _isNullable = value;
      }
    }

    [DataMember]
    public bool IsPartOfKey {
      get {
        return _property.IsPartOfKey;
      }
      set {
        _isPartOfKey = value;
      }
    }

    [DataMember]
    public ConcurrencyStrategy ConcurrencyStrategy {
      get {
        return _property.ConcurrencyStrategy;
      }
      set {
        _strategy = value;
      }
    }

    [DataMember]
    public bool IsAutoIncrementing {
      get {
        return _property.IsAutoIncrementing;
      }
      set {
        _isAutoIncrementing = value;
      }
    }

    [DataMember]
    public int Ordinal {
      get {
        return _property.Ordinal;
      }
      set {
        _ordinal = value;
      }
    }
  }
}
