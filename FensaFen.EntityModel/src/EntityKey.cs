using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The primary key of an entity: its entity type and the values of its key properties, in the
  /// order of <see cref="EntityMetadata.KeyProperties"/>.
  /// </summary>
  /// <remarks>
  /// Two keys are equal when their values are equal and their types share the same basemost entity
  /// type, so a key built with a base type finds an entity of a derived type.
  /// </remarks>
  [DataContract(Namespace = DataContractNamespaces.NameSpace2009V1, Name = "EK")]
  public class EntityKey {

    /// <summary>
    /// Creates a key for an entity type from its key values; the values are converted to the
    /// types of the key properties.
    /// </summary>
    public EntityKey(Type entityType, params object[] values)
      : this(entityType, values, true) {
    }

    /// <summary>
    /// Creates a key for an entity type from its key values. With <paramref name="convertValues"/>
    /// false the values are kept as given (they are already read from the properties).
    /// </summary>
    public EntityKey(Type entityType, object[] values, bool convertValues) {
      if (entityType == null) throw new ArgumentNullException("entityType");
      if (values == null) throw new ArgumentNullException("values");
      EntityType = entityType;
      if (convertValues) {
        var keyProperties = GetKeyProperties(entityType);
        if (keyProperties != null && keyProperties.Count == values.Length) {
          values = values.Select((v, i) => ConvertValue(v, keyProperties[i].DataType)).ToArray();
        }
      }
      _values = values;
    }

    /// <summary>
    /// The entity type of this key.
    /// </summary>
    public Type EntityType { get; private set; }

    [DataMember]
    internal ITypeWrapper EntityTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(EntityType); }
      set { EntityType = value.Type; }
    }

    /// <summary>
    /// The key values, in key property order.
    /// </summary>
    public ReadOnlyCollection<object> Values {
      get { return new ReadOnlyCollection<object>(_values); }
    }

    [DataMember]
    internal object[] RawValues {
      get { return _values; }
      set { _values = value; }
    }

    /// <summary>
    /// The same key expressed against the basemost entity type of its type's hierarchy.
    /// </summary>
    public EntityKey BasemostEntityKey {
      get {
        var baseType = GetBasemostType(EntityType);
        if (baseType == EntityType) return this;
        return new EntityKey(baseType, _values, false);
      }
    }

    /// <summary>
    /// Whether every value of the key is the default value of its key property (an unassigned key).
    /// </summary>
    public bool HasDefaultValue {
      get {
        var keyProperties = GetKeyProperties(EntityType);
        if (keyProperties == null || keyProperties.Count != _values.Length) {
          return _values.All(v => v == null);
        }
        return _values.Select((v, i) => Object.Equals(v, keyProperties[i].DefaultValue) || v == null).All(b => b);
      }
    }

    /// <summary>
    /// Returns a query for the entity with this key.
    /// </summary>
    public EntityKeyQuery ToKeyQuery() {
      return new EntityKeyQuery(this);
    }

    /// <summary>
    /// Keys of the same basemost type with equal values are equal.
    /// </summary>
    public override bool Equals(object obj) {
      if (ReferenceEquals(obj, this)) return true;
      var other = obj as EntityKey;
      if (other == null) return false;
      if (other._values.Length != _values.Length) return false;
      if (GetBasemostType(EntityType) != GetBasemostType(other.EntityType)) return false;
      for (int i = 0; i < _values.Length; i++) {
        if (!Object.Equals(_values[i], other._values[i])) return false;
      }
      return true;
    }

    public override int GetHashCode() {
      var hash = GetBasemostType(EntityType).GetHashCode();
      foreach (var v in _values) {
        hash = hash * 31 ^ (v == null ? 0 : v.GetHashCode());
      }
      return hash;
    }

    public override string ToString() {
      return EntityType.Name + ": " + String.Join(",", _values.Select(v => v == null ? "null" : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray());
    }

    private static ReadOnlyCollection<DataEntityProperty> GetKeyProperties(Type entityType) {
      var metadata = EntityMetadataStore.Instance.GetEntityMetadata(entityType);
      return metadata == null ? null : metadata.KeyProperties;
    }

    private static object ConvertValue(object value, Type dataType) {
      if (value == null) return null;
      var targetType = Nullable.GetUnderlyingType(dataType) ?? dataType;
      if (targetType.IsInstanceOfType(value)) return value;
      if (targetType == typeof(Guid) && value is string) return new Guid((string)value);
      if (targetType.IsEnum) return Enum.ToObject(targetType, value);
      if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(targetType)) {
        return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
      }
      return value;
    }

    internal static Type GetBasemostType(Type entityType) {
      var type = entityType;
      while (type.BaseType != null && type.BaseType != typeof(Entity) && EntityMetadata.IsEntityType(type.BaseType)) {
        type = type.BaseType;
      }
      return type;
    }

    private object[] _values;
  }
}
