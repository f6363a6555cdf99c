using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Validation;
using FensaFen.Core.ComponentModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents a single row in a queryable collection. An <see cref="Entity"/>
  /// has strongly typed properties defined at code generation but also several nested classes
  /// containing metadata describing the no-type-safe members of the corresponding entity type.
  /// </summary>
  /// <remarks>
  /// The entity metadata is declared to be serializable; you should release
  /// the enclosing <see cref="EntityManager"/> (if any) before serializing.
  /// </remarks>
  [DataContract(IsReference = true)]
  public abstract class Entity : IUpdateNullEntity, IPropertyChangedInterceptor, IPropertyValidationInterceptor, IEditableObjectInterceptor, ICloneable, IComparable, IEntity, IEntitySvcs, INotifyVerifierResults, INotifyDataErrorInfo, INotifyPropertyChanged, IEditableObject, IDataErrorInfo {

    private EntityAspect _entityAspect;
    private SerializationContext _serializationContext;

    #region IPropertyValidationInterceptor interface implementation 

    bool IPropertyValidationInterceptor.ValidatePropertyBeforeSet(EntityProperty property, object newValue) {
      return this.ValidatePropertyBeforeSet(property, newValue);
    }

    void IPropertyValidationInterceptor.ValidatePropertyAfterSet(EntityProperty property, object newValue) {
      this.ValidatePropertyAfterSet(property, newValue);
    }

    /// <summary>
    /// Validate the property value before it is set; override this method in a generated entity class to add custom validation.
    /// </summary>
    /// <param name="newValue">The proposed new property value.</param>
    /// <param name="property">The metadata for the property to be validated.</param>
    /// <returns>True if the value provided passes validation; false otherwise.</returns>
    protected internal virtual Boolean ValidatePropertyBeforeSet(EntityProperty property, Object newValue) {
      return this.EntityAspect.ValidatePropertyBeforeSet(property, newValue);
    }

    /// <summary>
    /// Validate the property value after it is set; override this method in a generated entity class to add custom validation.
    /// </summary>
    /// <param name="newValue">The new property value.</param>
    /// <param name="property">The metadata for the property to be validated.</param>
    protected internal virtual void ValidatePropertyAfterSet(EntityProperty property, Object newValue) {
      this.EntityAspect.ValidatePropertyAfterSet(property, newValue);
    }

    #endregion

    #region IUpdateNullEntity members

    void IUpdateNullEntity.UpdateNullEntity() {
      this.UpdateNullEntity();
    }

    /// <summary>
    /// Updates the properties of the 'null entity' to match the current entity; override this method in a generated entity class.
    /// </summary>
    /// <remarks>
    /// Monic separation works by using the Null Object pattern to represent relationships when an entity is detached. When 
    /// an entity's state changes to detach and its related entity isn't already detached, we need to ensure that the related
    /// entity is set to become the the appropriate 'null entity' entity, e.g. a detached Customer.Country will be set to 
    /// NullCountry.Instance. When this occurs, we'll also need to copy the current Customer.Country entity properties to the
    /// NullCountry.Instance entity in case we navigate to it from the Customer.Country property after detaching the Customer,
    /// since this relationship remaining intact after the Customer is detached is an objective of monic separation.
    /// </remarks>
    protected internal virtual void UpdateNullEntity() { return; }

    #endregion

    #region IEntity interface implementation

    /// <summary>
    /// Called when a enitity property changes; raises the <see cref="PropertyChanged"/> event and performs additional logic if necessary.
    /// </summary>
    /// <param name="e"></param>
    protected internal virtual void OnPropertyChanged(PropertyChangedEventArgs e) {
      this.EntityAspect.OnEntityPropertyChanged(e);
    }

    void IPropertyChangedInterceptor.OnPropertyChanged(PropertyChangedEventArgs e) {
      this.OnPropertyChanged(e);
    }

    /// <summary>
    /// Called when a copy of the entity is made.
    /// </summary>
    protected virtual void BeginEditCore() {
      ((IEditableObjectInterceptor)this.EntityAspect).BeginEditCore();
    }

    void IEditableObjectInterceptor.BeginEditCore() {
      this.BeginEditCore();
    }

    /// <summary>
    /// Called when the copy of the Entity is accepted
    /// </summary>
    protected virtual void EndEditCore() {
      ((IEditableObjectInterceptor)this.EntityAspect).EndEditCore();
    }

    void IEditableObjectInterceptor.EndEditCore() {
      this.EndEditCore();
    }

    /// <summary>
    /// Called when the copy is rejected, and the original values are restored.
    /// </summary>
    protected virtual void CancelEditCore() {
      ((IEditableObjectInterceptor)this.EntityAspect).CancelEditCore();
    }

    void IEditableObjectInterceptor.CancelEditCore() {
      this.CancelEditCore();
    }

    /// <summary>
    /// Compares the current entity to another.
    /// </summary>
    /// <remarks>
    /// Override this method if you wish to change the manner in which two entities will be compared.
    /// </remarks>
    /// <param name="obj">The entity to be compared with the current instance.</param>
    /// <returns>An integer indicating the relative values of the current instance and the obj parameter.</returns>
    public virtual Int32 CompareTo(Object obj) {
      return ((IComparable)this.EntityAspect).CompareTo(obj);
    }
    #endregion

    #region ICloneable 

    Object ICloneable.Clone() {
      // The clone is produced by the aspect and then forced to Detached, so it never belongs to
      // the source's manager.
      var ov = this.EntityAspect.CloneCore();
      ov.EntityState = EntityState.Detached;
      return ov.Entity;
    }
    #endregion

    #region Public properties

    /// <summary>
    /// Gets the <see cref="EntityAspect"/> for this entity. Use this to access noninvasive metadata about
    /// the entity and its state.
    /// </summary>
    [Display(AutoGenerateField = false)]
    public EntityAspect EntityAspect {
      // Access goes through the serialization property so that the aspect is created lazily on
      // first use.
      get { return this.EntityAspectForSerialization; }
    }

    [DataMember]
    internal EntityAspect EntityAspectForSerialization {
      get {
        // Any entity created without an aspect gets a new one bound to itself on first read.
        if (_entityAspect == null) {
          _entityAspect = new EntityAspect(this);
        }
        return _entityAspect;
      }
      set {
        // A deserialized aspect is given this entity's context and back-reference before it is
        // stored.
        value.SerializationContext = this.SerializationContext;
        value.Entity = this;
        _entityAspect = value;
      }
    }

    void IEntitySvcs.SetEntityAspect(EntityAspect entityAspect) {
      this.EntityAspectForSerialization = entityAspect;
      // The back-reference is set again after assignment, so the aspect always points at this
      // entity.
      _entityAspect.Entity = this;
    }


    #endregion

    #region Other Methods

    internal Object ShallowClone() {
      // MemberwiseClone copies fields, so the clone shares the same aspect instance and
      // serialization context as the source.
      Object result = this.MemberwiseClone();
      return result;
    }

    #endregion

    #region IEditableObject implementation 

    /// <summary>
    /// Raised when a <see cref="Property"/> has changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged {
      // Handlers are stored on the aspect, so replacing the aspect leaves earlier subscribers
      // attached to the old one.
      add { this.EntityAspect.EntityPropertyChanged += value; }
      remove { this.EntityAspect.EntityPropertyChanged -= value; }
    }

    void IEditableObject.BeginEdit() {
      ((IEditableObject)this.EntityAspect).BeginEdit();
    }

    void IEditableObject.CancelEdit() {
      ((IEditableObject)this.EntityAspect).CancelEdit();
    }

    void IEditableObject.EndEdit() {
      ((IEditableObject)this.EntityAspect).EndEdit();
    }

    #endregion

    #region IDataErrorInfo interface implementation 

    bool INotifyDataErrorInfo.HasErrors {
      get { return ((INotifyDataErrorInfo)this.EntityAspect).HasErrors; }
    }

    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged {
      add { ((INotifyDataErrorInfo)this.EntityAspect).ErrorsChanged += value; }
      remove { ((INotifyDataErrorInfo)this.EntityAspect).ErrorsChanged -= value; }
    }

    System.Collections.IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName) {
      return ((INotifyDataErrorInfo)this.EntityAspect).GetErrors(propertyName);
    }

    String IDataErrorInfo.Error {
      get { return ((IDataErrorInfo)this.EntityAspect).Error; }
    }

    String IDataErrorInfo.this[String columnName] {
      get { return ((IDataErrorInfo)this.EntityAspect)[columnName]; }
    }

    #endregion

    #region INotifyVerifierResults interface implementation 

    void INotifyVerifierResults.HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode) {
      ((INotifyVerifierResults)this.EntityAspect).HandleVerifierResults(results, executionMode);
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren() {
      return ((INotifyVerifierResults)this.EntityAspect).GetVerifiableChildren();
    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {
      return ((INotifyVerifierResults)this.EntityAspect).GetPropertyNames(verifierResult);
    }

    #endregion

    #region DataContractSerializer methods 

    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      // called when this class is serialized.
      // "Mark" this object as serializing
      var threadLocalSerializationContext = SerializationContext.ThreadLocalValue;
      // A thread-wide context is copied so that the entity holds its own instance while it
      // serializes.
      if (threadLocalSerializationContext != null) {
        this.SerializationContext = new SerializationContext(threadLocalSerializationContext);
      } else {
        this.SerializationContext = null;
      }

      // we seem to be serializing this object w/o having done it in an EntityManager.
      // treat as an entity graph
      if (this.SerializationContext == null || this.SerializationContext.State == SerializationState.Deserializing) {
        // if deserializing and we get in then this is being created via a copy operation.
        this.SerializationContext = SerializationContext.Serializing;
      }
      // SerializationContext is thread centric (not a property
      // and ok for us to set here
      this.EntityAspect.SerializationContext = this.SerializationContext;
    }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      // clear the marker for serializing
      this.SerializationContext = null;
      // Both this entity and its aspect drop the context, so later reads fall back to the
      // thread-local value.
      this.EntityAspect.SerializationContext = null;
    }

    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context) {
      // "Mark" this object as deserializing
      this.SerializationContext = SerializationContext.Deserializing;
      // The aspect shares the Deserializing marker so its members are read under the same state.
      this.EntityAspect.SerializationContext = this.SerializationContext;
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context) {
      this.SerializationContext = null;
      this.EntityAspect.SerializationContext = null;
    }
    #endregion

    #region Misc protected methods/props

    /// <summary>
    /// Get the <see cref="SerializationContext"/> for  the current thread. This can be used to empower entity property serialization
    /// decisions.
    /// </summary>
    protected internal SerializationContext SerializationContext {
      get {
        // A context set on this entity wins over the thread-local one; null is returned when
        // neither exists.
        if (_serializationContext != null) {
          return _serializationContext;
        } else {
          var serializationContext = SerializationContext.ThreadLocalValue;
          if (serializationContext != null) {
            return serializationContext;
          } else {
            // This will be common (i.e. typically masters).
            // Serializing graph == null for children
            return null;
          }
        }
      }
      set { _serializationContext = value; }
    }
    #endregion

    /// <summary>
    /// Reserved for future use.
    /// </summary>
    public class EntityPropertyNames {
    }
  }
}
