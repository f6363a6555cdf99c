using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Single dimension property of an Entity that directly represents data and is persisted to the database.
  /// </summary>
  public abstract class DataEntityProperty : EntityProperty {
    
    /// <summary>
    /// The ordinal index of this property within the ordered collection of all data properties for the given Entity type.
    /// </summary>
    internal int _ordinal;

    /// <summary>
    /// Resolved lazily on first use of RelatedNavEntityProperty and cached here; stays null for
    /// properties that are not foreign keys.
    /// </summary>
    private NavigationEntityProperty _relatedNavEntityProperty;

    /// <summary>
    /// Gets the value of the property from the instance provided.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> from which the value is needed.</param>
    /// <param name="version"></param>
    /// <returns>Returns the value of the property.</returns>
    public abstract object GetValue(object instance, EntityVersion version);

    /// <summary>
    /// Creates the DataEntityProperty of the required type.
    /// </summary>
    /// <remarks>
    /// Called only by our code and in testing.
    /// </remarks>
    /// <param name="entityType">type of the owning Entity.</param>
    /// <param name="propertyName">The property name.</param>
    /// <param name="dataType">The type of the property.</param>
    /// <param name="isNullable">Whether the underlying backend database property supports NULL values</param>
    /// <param name="isPartOfKey">Whether the property participates in the key for this entity.</param>
    /// <param name="concurrencyStrategy">Controls the behavior of the concurrency control for this data property.</param>
    /// <param name="isAutoIncrementing">Whether the underlying backend database property is auto-incrementing.</param>
    /// <param name="relatedNavigationPropertyName">The related navigation property.  This is only valid for properties
    /// where the underlying backend data property represents a foreign key.</param>
    /// <returns>Returns a DataEntityProperty corresponding to the type information passed in.</returns>
    public static DataEntityProperty Create(Type entityType, string propertyName, Type dataType, 
        bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy,
        bool isAutoIncrementing, string relatedNavigationPropertyName) {
      // Closes the generic DataEntityProperty over the owning entity type and the value type, so
      // callers with only runtime Type objects get a typed instance.
      var typeDp = typeof(DataEntityProperty<,>).MakeGenericType(entityType, dataType);
      // Arguments must match the typed constructor's parameter order exactly, because Activator
      // binds by position; the final true sets isNativeProperty.
      return (DataEntityProperty)Activator.CreateInstance(typeDp, 
        propertyName, isNullable, isPartOfKey, concurrencyStrategy, isAutoIncrementing, relatedNavigationPropertyName, true);
    }

    #region  ctor

    /// <summary>
    /// Constructs a DataEntityProperty for an entity.
    /// </summary>
    /// <param name="entityType">type of the owning Entity.</param>
    /// <param name="propertyName">The name of this instance property.</param>
    /// <param name="dataType">The type of the property.</param>
    /// <param name="isNullable">Whether the underlying backend database property supports NULL values</param>
    /// <param name="isPartOfKey">Whether the property participates in the key for this entity.</param>
    /// <param name="concurrencyStrategy">Controls the behavior of the concurrency control for this data property.</param>
    /// <param name="isAutoIncrementing">Whether the underlying backend database property is auto-incrementing.</param>
    /// <param name="relatedNavigationPropertyName">The related navigation property.  This is only valid for properties
    /// where the underlying backend data property represents a foreign key.</param>
    /// <param name="isNativeProperty">Whether the property is native to the type where it was declared. True by default. Set to false for a <see cref="DataEntityProperty"/> associated with a complex type.</param>
    protected DataEntityProperty(Type entityType, string propertyName, Type dataType,
        bool isNullable, bool isPartOfKey, ConcurrencyStrategy concurrencyStrategy,
        bool isAutoIncrementing, string relatedNavigationPropertyName, bool isNativeProperty = true)
      : base(entityType, 
        propertyName, dataType, isNullable) {
      IsPartOfKey = isPartOfKey;
      ConcurrencyStrategy = concurrencyStrategy;
      IsAutoIncrementing = isAutoIncrementing;
      RelatedNavigationPropertyName = relatedNavigationPropertyName;
      // Complex-typed properties are detected here because UpdateDefaultValue relies on
      // IsComplexType to build an empty complex aspect as the default.
      IsComplexType = typeof(IComplexObject).IsAssignableFrom(DataType);
      // -1 means "not yet assigned"; the Ordinal getter treats it as a cue to look up the ordinal
      // from the registered property collection.
      Ordinal = -1;
      IsNativeProperty = isNativeProperty;

      // Defaults are skipped at design time, so DefaultValue stays null there.
      if (!FensaFenConfig.DesignTimeExecution)
        UpdateDefaultValue();
    }

    /// <summary>
    /// A DefaultValueAttribute wins over every other rule; otherwise complex types get a fresh
    /// ComplexAspect, nullable types get null and the rest get their type's default.
    /// </summary>
    private void UpdateDefaultValue() {
      if (PropertyInfo != null) {
        var dvAttr = PropertyInfo.GetAttribute<DefaultValueAttribute>();
        if (dvAttr != null) {
          // The attribute value is converted to the underlying non-nullable type using the invariant
          // culture, so a string "1.5" yields 1.5 regardless of the machine's culture settings.
          DefaultValue = Convert.ChangeType(dvAttr.Value, DataType.GetNonNullableType(),
              System.Globalization.CultureInfo.InvariantCulture);
          return;
        }
      }
      if (IsComplexType) {
        // The aspect is created with no owner, and this one instance is stored as the default for
        // the property.
        var ca = ComplexAspect.Create(null, this);
        DefaultValue = ca;
      } else {
        DefaultValue = IsNullable ? null : EntityMetadata.GetDefaultValue(DataType);
      }
    }
    #endregion

    /// <summary>
    /// The ordinal index of this property within the ordered collection of all data properties for the given Entity type.
    /// </summary>
    public int Ordinal {
      get {
        // A stand-alone instance (for example one built by Create or by the surrogate) takes its
        // ordinal from the registered instance with the same name. If that lookup returns null,
        // the cast succeeds and the next line throws NullReferenceException.
        if (_ordinal == -1) {
          var dep = (DataEntityProperty)EntityProperty.GetEntityProperties(EntityType)[this.Name];
          // The value is cached, so the lookup runs only while the ordinal is still -1.
          _ordinal = dep.Ordinal;
        }
        return _ordinal;
      }
      protected internal set { _ordinal = value; }
    }

    /// <summary>
    /// Returns whether this data property is the <em>raw foreign key</em> for a 
    /// <see cref="NavigationAspect.SetRelatedEntity{TEntity}"/> or <see cref="NavigationAspect.AddRelatedEntity{TEntity}"/>.
    /// Ex. Employee.DepartmentId, relative to the Department navigation property.
    /// </summary>
    public bool IsForeignKeyProperty { get { return !string.IsNullOrEmpty(RelatedNavigationPropertyName); } }

    internal NavigationEntityProperty RelatedNavEntityProperty {
      get {
        if (!IsForeignKeyProperty)
          return null;
        if (_relatedNavEntityProperty == null) {
          // Passing false as the last argument is part of the lookup contract. The result is
          // cached only when it is non-null.
          _relatedNavEntityProperty = (NavigationEntityProperty)EntityProperty.GetEntityProperty(EntityType, RelatedNavigationPropertyName, false);
        }
        return _relatedNavEntityProperty;
      }
    }

    /// <summary>
    /// Whether the property is part of the entity's key. For example, derived from a
    /// primary key constraint in a database.
    /// </summary>
    public bool IsPartOfKey { get; protected set; }

    /// <summary>
    /// Controls the behavior of the concurrency control for this data property. For example,
    /// derived from a "concurrency" constraint in a database (timestamp, rowversion, etc.)
    /// </summary>
    public ConcurrencyStrategy ConcurrencyStrategy { get; protected set; }

    /// <summary>
    /// Concurrency properties are mapped to auto-incrementing, auto-updating database fields and will be excluded from 
    /// most EntityManager operations to preserve field values. For example,
    /// derived from an "auto increment" constraint in a database.
    /// </summary>
    public bool IsConcurrencyProperty { get { return ConcurrencyStrategy != ConcurrencyStrategy.None; } }

    /// <summary>
    /// Gets the value of the property from the instance provided.
    /// </summary>
    /// <param name="instance">The instance of <see cref="EntityAspect"/> from which the value is needed.</param>
    /// <returns>Returns the value of the property.</returns>
    public override object GetValue(object instance) {
      return GetValue(instance, EntityVersion.Default);
    }

    /// <summary>
    /// Whether the underlying backend database property is an auto-incrementing (sequence) column.
    /// </summary>
    public bool IsAutoIncrementing { get; protected internal set; }

    /// <summary>
    /// Value to use for the property for any entity instances whose property value is NULL. 
    /// Can be overridden with a <see cref="DefaultValueAttribute"/>.
    /// </summary>
    public object DefaultValue { get; set; }

    /// <summary>
    /// Whether the <see cref="DataType"/> is a <see cref="ComplexObject{T}"/>
    /// </summary>
    public bool IsComplexType { get; protected set; }

    /// <summary>
    /// Whether or not the property is native to the type where it was declared. This property
    /// always returns true except for <see cref="DataEntityProperty"/> that have been inherited
    /// from an associated complex type.
    /// </summary>
    public bool IsNativeProperty { get; protected set; }

    /// <summary>
    /// The related navigation property.  This is only valid for properties
    /// where the underlying backend data property represents a foreign key (<see cref="IsForeignKeyProperty"/>).
    /// </summary>
    public string RelatedNavigationPropertyName { get; protected set; }

    /// <summary>
    /// Override which compares names, datatypes, and entity types to evaluate for equality.
    /// </summary>
    /// <param name="obj"/>
    /// <returns/>
    public override bool Equals(object obj) {
      // Reference equality short-circuits the field-by-field comparison below.
      if (obj == this)
        return true;
      var other = obj as DataEntityProperty;
      if (other == null) { return false; }
      // IsPartOfKey is not compared, so two properties that differ only in key membership are
      // equal. Reading Ordinal here can trigger the lazy lookup.
      return this.Name == other.Name &&
          this.EntityType == other.EntityType &&
          this.DataType == other.DataType &&
          this.IsNullable == other.IsNullable &&
          this.ConcurrencyStrategy == other.ConcurrencyStrategy &&
          this.Ordinal == other.Ordinal &&
          this.IsAutoIncrementing == other.IsAutoIncrementing &&
          this.IsNativeProperty == other.IsNativeProperty &&
          this.RelatedNavigationPropertyName == other.RelatedNavigationPropertyName;
    }

    /// <summary>
    /// Override which returns the <c>XOR</c> of the hash codes of the Name, Type and OwnerType names, the nullability, the auto-incrementing flag and the ordinal.
    /// </summary>
    /// <returns/>
    public override int GetHashCode() {
      // Hashes only a subset of the fields that Equals compares, which keeps equal objects hashing
      // alike. Using type Names rather than the Types themselves is also consistent with that.
      return
          Name.GetHashCode() ^
          DataType.Name.GetHashCode() ^
          EntityType.Name.GetHashCode() ^
          IsNullable.GetHashCode() ^
          IsAutoIncrementing.GetHashCode() ^
          Ordinal.GetHashCode();
    }
  }
}
