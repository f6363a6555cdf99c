using FensaFen.Validation;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// An object that provides services for a ComplexObject.
  /// </summary>
  public partial class ComplexAspect {
    /// <summary>
    /// ComplexAspect constructor.
    /// </summary>
    /// <param name="co">ComplexObject instance.</param>
    internal ComplexAspect(IComplexObject co) {
      // The aspect keeps no state of its own. Every member reads through to this complex object on
      // each call, so results reflect the object's current parent and values.
      _co = co;
    }

    #region Public members

    /// <summary>
    /// ComplexObject instance.
    /// </summary>
    public IComplexObject ComplexObject {
      get { return _co; }
    }

    /// <summary>
    /// Complex Property that contains the ComplextObject.  
    /// If the ComplexObject is not contained by a Complex Property, this will be null.
    /// </summary>
    public DataEntityProperty ParentProperty {
      get { return _parentProperty; }
    }

    /// <summary>
    /// The Entity object that contains the Complex Property which this ComplexObject belongs to.
    /// If the ComplexObject is not contained by an Entity hierachy, this will be null.
    /// </summary>
    public Entity ParentEntity {
      get { return GetParentEntity(); }
    }

    /// <summary>
    /// The EntityAspect Property that contains the Complex Property which
    /// this ComplexObject belongs to. If the ComplexObject is not contained by an Entity
    /// hierachy, this will be null.
    /// </summary>
    public DataEntityProperty ParentEntityProperty {
      get { return GetParentEntityProperty(); }
    }

    /// <summary>
    /// VerifierEngine for the ComplexObject.  Used in assembling validation.
    /// </summary>
    public FensaFen.Validation.VerifierEngine VerifierEngine {
      get { return GetVerifierEngine(); }
    }

    /// <summary>
    /// EntityManager in Template context, if any.
    /// </summary>
    public EntityManager EntityManager {
      get { return GetEntityManager(); }
    }

    /// <summary>
    /// The EntityMetaData, if any, for the ComplexObject.
    /// </summary>
    public EntityMetadata EntityMetadata {
      get { return GetEntityMetadata(); }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Returns the value for a specified property.
    /// </summary>
    /// <param name="propertyName">Property name.</param>
    /// <returns>Property value.</returns>
    public object GetValue(string propertyName) {
      // Looks the property up by name on each call. An unknown name throws instead of returning
      // null.
      return FindDataProperty(propertyName).GetValue(_co);
    }

    /// <summary>
    /// Returns the value for a specified property.
    /// </summary>
    /// <param name="entityProperty">EntityProperty instance.</param>
    /// <returns>Property value.</returns>
    public object GetValue(EntityProperty entityProperty) {
      return entityProperty.GetValue(_co);
    }

    /// <summary>
    /// Sets the value of a specified property.
    /// </summary>
    /// <remarks>
    /// Fires the <see cref="INotifyPropertyChanged.PropertyChanged"/> event only if the new value is not identical as determined by <see cref="object.Equals"/>.
    /// </remarks>
    /// <param name="propertyName">Property name.</param>
    /// <param name="value">Property value to be set.</param>
    public void SetValue(string propertyName, object value) {
      // Uses the same name lookup as GetDataProperty, so an unknown name throws before any value
      // is set.
      GetDataProperty(propertyName).SetValue(_co, value);
    }

    /// <summary>
    /// Sets the value of a specified property.
    /// </summary>
    /// <remarks>
    /// Fires the <see cref="INotifyPropertyChanged.PropertyChanged"/> event only if the new value is not identical as determined by <see cref="object.Equals"/>.
    /// </remarks>
    /// <param name="entityProperty">EntityProperty instance.</param>
    /// <param name="value">Property value to be set.</param>
    public void SetValue(EntityProperty entityProperty, object value) {
      entityProperty.SetValue(_co, value);
    }
    
    /// <summary>
    /// Returns the DataEntityProperty instance with a specified name.
    /// Throws an exception if no property with this name exists.
    /// </summary>
    /// <param name="propertyName">Property name.</param>
    /// <returns>DataEntityProperty with specified name.</returns>
    public DataEntityProperty GetDataProperty(string propertyName) {
      return FindDataProperty(propertyName);
    }

    /// <summary>
    /// Non-Duplicate, non-suppressed validation errors currently present
    /// against the Entity or ComplexObject being manipulated by this Aspect.
    /// </summary>
    public ICollection<VerifierResult> ValidationErrors {
      get { return ValidationErrorList; }
    }
    #endregion

    #region Privates

    /// <summary>
    /// Assigned only in the constructor, so an aspect stays bound to one complex object for its
    /// lifetime.
    /// </summary>
    IComplexObject _co;
    #endregion
  }
}
