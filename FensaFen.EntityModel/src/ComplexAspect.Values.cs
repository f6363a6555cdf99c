using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The state of a <see cref="ComplexObject"/>: its parent (an entity or another complex object),
  /// its property values and their original values, and its validation errors. The parent entity's
  /// aspect decides the entity state, the version read and whether changes are tracked.
  /// </summary>
  public partial class ComplexAspect : IStructuralObject, INotifyVerifierResults, INotifyDataErrorInfo, IDataErrorInfo {

    /// <summary>
    /// Returns the aspect of a complex object.
    /// </summary>
    internal static ComplexAspect Wrap(IComplexObject complexObject) {
      return complexObject == null ? null : complexObject.ComplexAspect;
    }

    /// <summary>
    /// Creates a new complex object for a complex property of a parent (an entity aspect, another
    /// complex aspect, or null).
    /// </summary>
    internal static object Create(IStructuralObject parent, DataEntityProperty parentProperty) {
      var co = (IComplexObject)Activator.CreateInstance(parentProperty.DataType);
      var aspect = co.ComplexAspect;
      aspect._parent = parent;
      aspect._parentProperty = parentProperty;
      return co;
    }

    /// <summary>
    /// Set while the complex object is serialized or deserialized.
    /// </summary>
    internal SerializationContext SerializationContext {
      get {
        if (_serializationContext != null) return _serializationContext;
        if (_parent != null && _parent.SerializationContext != null) return _parent.SerializationContext;
        return SerializationContext.ThreadLocalValue;
      }
      set { _serializationContext = value; }
    }

    /// <summary>
    /// Whether two complex objects have the same type and equal values.
    /// </summary>
    internal bool StructuralEquals(ComplexAspect other) {
      if (other == null || other._co.GetType() != _co.GetType()) return false;
      return GetEntityMetadata().DataProperties.All(p => {
        var v1 = GetValueRaw(p, EntityVersion.Current);
        var v2 = other.GetValueRaw(p, EntityVersion.Current);
        var c1 = v1 as IComplexObject;
        if (c1 != null) return c1.ComplexAspect.StructuralEquals(v2 is IComplexObject ? ((IComplexObject)v2).ComplexAspect : null);
        return Object.Equals(v1, v2);
      });
    }

    #region Parent

    private EntityAspect GetParentEntityAspect() {
      var entityAspect = _parent as EntityAspect;
      if (entityAspect != null) return entityAspect;
      var complexParent = _parent as ComplexAspect;
      return complexParent == null ? null : complexParent.GetParentEntityAspect();
    }

    private Entity GetParentEntity() {
      var aspect = GetParentEntityAspect();
      return aspect == null ? null : aspect.Entity as Entity;
    }

    private DataEntityProperty GetParentEntityProperty() {
      var complexParent = _parent as ComplexAspect;
      return complexParent == null ? _parentProperty : complexParent.GetParentEntityProperty();
    }

    private VerifierEngine GetVerifierEngine() {
      var aspect = GetParentEntityAspect();
      return aspect == null ? null : aspect.VerifierEngine;
    }

    private EntityManager GetEntityManager() {
      var aspect = GetParentEntityAspect();
      return aspect == null ? null : aspect.EntityManager;
    }

    private EntityMetadata GetEntityMetadata() {
      return EntityMetadataStore.Instance.GetEntityMetadata(_co.GetType());
    }

    private DataEntityProperty FindDataProperty(string propertyName) {
      var prop = GetEntityMetadata().DataProperties.FirstOrDefault(p => p.Name.Equals(propertyName));
      if (prop == null) {
        throw new ArgumentException(string.Format("Property: '{0}' does not exist on type: '{1}'", propertyName, _co.GetType().Name));
      }
      return prop;
    }

    #endregion

    #region Values

    private object[] CurrentValues {
      get {
        if (_currentValues == null) {
          var metadata = GetEntityMetadata();
          _currentValues = metadata.DefaultValues.Select((v, i) => {
            var p = metadata.DataProperties[i];
            return p.IsComplexType ? Create(this, p) : v;
          }).ToArray();
        }
        return _currentValues;
      }
    }

    internal object GetValueRaw(DataEntityProperty property, EntityVersion version) {
      var parentAspect = GetParentEntityAspect();
      if (version == EntityVersion.Default) {
        version = parentAspect == null ? EntityVersion.Current : parentAspect.EntityVersion;
      }
      object value;
      if (version == EntityVersion.Original && _originalValuesMap != null && _originalValuesMap.TryGetValue(property.Name, out value)) {
        return value;
      }
      return CurrentValues[property.Ordinal];
    }

    internal void SetValueRaw(DataEntityProperty property, object newValue) {
      CurrentValues[property.Ordinal] = newValue;
    }

    /// <summary>
    /// Sets a value with change tracking and the parent entity's change events; the parent entity
    /// becomes modified.
    /// </summary>
    internal void SetValueWithChangeNotification(DataEntityProperty property, object newValue) {
      var oldValue = GetValueRaw(property, EntityVersion.Current);
      if (Object.Equals(oldValue, newValue)) return;
      var parentAspect = GetParentEntityAspect();
      if (parentAspect != null && !parentAspect.EntityState.IsDetached() && !parentAspect.EntityState.IsAdded()) {
        if (_originalValuesMap == null) _originalValuesMap = new OriginalValuesMap();
        if (!_originalValuesMap.ContainsKey(property.Name)) _originalValuesMap[property.Name] = oldValue;
      }
      SetValueRaw(property, newValue);
      if (parentAspect != null) {
        var em = parentAspect.InternalEntityManager;
        if (parentAspect.EntityState.IsUnchanged() && (em == null || !em.IsLoadingEntity)) {
          parentAspect.EntityState = EntityState.Modified;
        }
        var eg = parentAspect.EntityGroup;
        if (eg != null) eg.OnEntityChanged(new EntityChangedEventArgs(parentAspect, EntityAction.Change));
        var parentEntityProperty = GetParentEntityProperty();
        if (parentEntityProperty != null) {
          parentAspect.FirePropertyChanged(new PropertyChangedEventArgs(parentEntityProperty.Name));
        }
      }
    }

    #endregion

    #region IStructuralObject

    SerializationContext IStructuralObject.SerializationContext {
      get { return SerializationContext; }
    }

    EntityGroup IStructuralObject.EntityGroup {
      get {
        var parentAspect = GetParentEntityAspect();
        if (parentAspect != null) return parentAspect.EntityGroup;
        return _nullGroup;
      }
    }

    VerifierEngine IStructuralObject.VerifierEngine {
      get { return GetVerifierEngine(); }
    }

    object IStructuralObject.GetValueRaw(DataEntityProperty property, EntityVersion version) {
      return GetValueRaw(property, version);
    }

    void IStructuralObject.SetValueRaw(DataEntityProperty property, object newValue) {
      SetValueRaw(property, newValue);
    }

    bool IStructuralObject.ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      var engine = GetVerifierEngine();
      if (engine == null) return true;
      var results = engine.ExecuteBeforeSet(_co, property.Name, newValue);
      return !results.Any(vr => vr.IsError && vr.VerifierOptions.ShouldExitOnBeforeSetError);
    }

    void IStructuralObject.ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      var engine = GetVerifierEngine();
      if (engine != null) engine.ExecuteAfterSet(_co, property.Name);
    }

    void IStructuralObject.SetValueWithChangeNotification(DataEntityProperty property, object newValue) {
      SetValueWithChangeNotification(property, newValue);
    }

    #endregion

    #region Validation

    private List<VerifierResult> ValidationErrorList {
      get {
        if (_validationErrors == null) _validationErrors = new List<VerifierResult>();
        return _validationErrors;
      }
    }

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      var resultList = results.ToList();
      if (!resultList.Any()) return;
      foreach (var vr in resultList) {
        ValidationErrorList.RemoveAll(e => e.Verifier == vr.Verifier && vr.Verifier != null);
        if (!vr.IsOk) ValidationErrorList.Add(vr);
      }
      var handler = _errorsChanged;
      if (handler != null) {
        resultList.SelectMany(vr => vr.PropertyNames).Distinct().ToList()
          .ForEach(n => handler(_co, new DataErrorsChangedEventArgs(n)));
      }
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return GetEntityMetadata().ComplexTypeProperties.Select(p => GetValueRaw(p, EntityVersion.Current)).Where(v => v != null).ToList();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return EntityAspect.GetVerifierResultPropertyNames(verifierResult);
    }

    bool INotifyDataErrorInfo.HasErrors {
      get { return ValidationErrorList.Any(vr => vr.IsError); }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { _errorsChanged += value; }
      remove { _errorsChanged -= value; }
    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      if (String.IsNullOrEmpty(propertyName)) return ValidationErrorList.ToList();
      return ValidationErrorList.Where(vr => vr.PropertyNames.Contains(propertyName)).ToList();
    }

    string IDataErrorInfo.Error {
      get { return String.Join("\n", ValidationErrorList.Where(vr => vr.IsError).Select(vr => vr.Message).ToArray()); }
    }

    string IDataErrorInfo.this[string columnName] {
      get {
        return String.Join("\n", ((INotifyDataErrorInfo)this).GetErrors(columnName).OfType<VerifierResult>().Select(vr => vr.Message).ToArray());
      }
    }

    #endregion

    private static readonly EntityGroup _nullGroup = CreateNullGroup();

    private static EntityGroup CreateNullGroup() {
      var eg = EntityGroup.Create(typeof(Object));
      eg.VerificationEnabled = false;
      eg.ChangeTrackingEnabled = false;
      eg.ChangeNotificationEnabled = false;
      eg.IsNullGroup = true;
      return eg;
    }

    private IStructuralObject _parent;
    private DataEntityProperty _parentProperty;
    private object[] _currentValues;
    internal OriginalValuesMap _originalValuesMap;
    private List<VerifierResult> _validationErrors;
    private SerializationContext _serializationContext;
    private EventHandler<DataErrorsChangedEventArgs> _errorsChanged;
  }
}
