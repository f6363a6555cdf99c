/*
 * Carries one DataEntityProperty across a data contract in both directions. A surrogate built from
 * a property serves every DataMember getter straight from that property. When a surrogate is
 * filled by deserialization, the setters only store values in the backing fields.
 * ToDataEntityProperty then builds a typed DataEntityProperty<,> from those fields and caches it.
 * Every getter reads _originalValue, so a member can only be read after the constructor or
 * ToDataEntityProperty has set it.
 */
using System;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  [DataContract]
  public class DataEntityPropertySurrogate {
    public DataEntityPropertySurrogate(DataEntityProperty property) {
      _originalValue = property;
    }

    DataEntityProperty _originalValue;

    /// <summary>
    /// Later calls return the cached instance, so the fields are read only once.
    /// </summary>
    internal DataEntityProperty ToDataEntityProperty() {
      if (_originalValue != null) return _originalValue;
      // The argument order must match the parameter order of the typed constructor, ending with
      // isNativeProperty, because the constructor is found from these values.
      _originalValue = (DataEntityProperty)TypeFns.ConstructGenericInstance(
        typeof(DataEntityProperty<,>),
        new Type[] { _entityType, _dataType },
        new object[] { _name, _isNullable, _isPartOfKey,
        _concurrencyStrategy, _isAutoIncrementing, _relatedNavigationPropertyName, _isNativeProperty });
      // This restores the serialized ordinal. Without it the constructor's -1 stays, and the
      // Ordinal getter falls back to looking the property up on the entity type.
      _originalValue.Ordinal = _ordinal;
      return _originalValue;
    }

    [DataMember]
    public ITypeWrapper EntityTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(_originalValue.EntityType); }
      // Only the wrapped Type is kept.
      set { _entityType = value.Type; }
    }

    Type _entityType;
    [DataMember]
    public string Name {
      get { return _originalValue.Name; }
      set { _name = value; }
    }

    string _name;
    [DataMember]
    public ITypeWrapper DataTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(_originalValue.DataType); }
      set { _dataType = value.Type; }
    }

    Type _dataType;
    [DataMember]
    public bool IsNullable {
      get { return _originalValue.IsNullable; }
      set { _isNullable = value; }
    }

    bool _isNullable;
    [DataMember]
    public bool IsPartOfKey {
      get { return _originalValue.IsPartOfKey; }
      set { _isPartOfKey = value; }
    }

    bool _isPartOfKey;
    [DataMember]
    public ConcurrencyStrategy ConcurrencyStrategy {
      get { return _originalValue.ConcurrencyStrategy; }
      set { _concurrencyStrategy = value; }
    }

    ConcurrencyStrategy _concurrencyStrategy;
    [DataMember]
    public bool IsAutoIncrementing {
      get { return _originalValue.IsAutoIncrementing; }
      set { _isAutoIncrementing = value; }
    }

    bool _isAutoIncrementing;
    [DataMember]
    public string RelatedNavigationPropertyName {
      get { return _originalValue.RelatedNavigationPropertyName; }
      set { _relatedNavigationPropertyName = value; }
    }

    string _relatedNavigationPropertyName;
    [DataMember]
    public bool IsNativeProperty {
      get { return _originalValue.IsNativeProperty; }
      set { _isNativeProperty = value; }
    }

    bool _isNativeProperty;
    [DataMember]
    public int Ordinal {
      get { return _originalValue.Ordinal; }
      set { _ordinal = value; }
    }

    int _ordinal;

  }
}
