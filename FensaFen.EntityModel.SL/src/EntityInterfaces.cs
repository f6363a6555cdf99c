using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Implemented by <see cref="IComplexObject"/> instances so they can be used 
  /// with an Entity Model EntityManager.
  /// </summary>
  public interface IComplexObject {
    /// <summary>
    /// ComplexAspect of the complex object. 
    /// </summary>
    ComplexAspect ComplexAspect { get; }
  }

  /// <summary>
  /// An interface used to manage a <see cref="IComplexObject"/>'s 
  /// <see cref="ComplexAspect"/>.
  /// </summary>
  public interface IComplexObjectSvcs {
    /// <summary>
    /// Returns a shallow copy of the object. The new object does not share an aspect with the original object.
    /// In addition all references to other entities have been removed.
    /// </summary>
    /// <returns></returns>
    object ShallowClone();

    /// <summary>
    /// Sets the value of the <see cref="ComplexAspect"/>. 
    /// </summary>
    /// <param name="aspect">ComplexAspect to use as the property value.</param>
    void SetComplexAspect(ComplexAspect aspect);
  }

  /// <summary>
  /// Used to identify the <see cref="EntityManager">EntityManager's</see> 
  /// <see cref="DataSource"/>. An entity will contain a DataSourceKey
  /// if a value has been provided for the <see cref="EntityMetadata"/>'s
  /// <see cref="EntityMetadata.DataSourceKeyName"/> property. 
  /// </summary>
  public interface IDataSourceKey {
    /// <summary>
    /// The name of the DataSourceKey. 
    /// </summary>
    string Name { get; }
    /// <summary>
    /// This object will not be spliced into dynamically built queries, and must be 
    /// expressed as a parameter.
    /// </summary>
    string Tag { get; }
  }

  /// <summary>
  /// Implemented by an object wishing to intercept "BeginEdit"/"EndEdit"/"CancelEdit" calls.
  /// </summary>
  public interface IEditableObjectInterceptor {
    /// <summary>
    /// Associated with the <see cref="IEditableObject.BeginEdit">IEditableObject.BeginEdit()</see> method.
    /// </summary>
    void BeginEditCore();
    /// <summary>
    /// Associated with the IEditableObject.EndEdit method.
    /// </summary>
    void EndEditCore();
    /// <summary>
    /// Associated with the IEditableObject.CancelEdit method.
    /// </summary>
    void CancelEditCore();
  }

  /// <summary>
  /// Implemented by <see cref="IEntity"/> instances so they can be used 
  /// with an <see cref="EntityManager">Entity Model EntityManager</see>.
  /// </summary>
  public interface IEntity {
    /// <summary>
    /// EntityAspect of the entity. 
    /// </summary>
    EntityAspect EntityAspect { get; }
  }

  /// <summary>
  /// Implemented by entity <see cref="IEntityQuery">queries</see> that 
  /// are expected to return no more than a single entity (or null).
  /// </summary>
  public interface IEntityScalarQuery : IEntityQuery, ICloneable {
    /// <summary>
    /// Indicates whether a query that returns no entities or a null value, 
    /// should return an empty entity rather than null.
    /// </summary>
    bool ReturnNullEntity { get; set; }
  }

  /// <summary>
  /// Server-side factory for EntityManagers. The work state is optional and defaults to null.
  /// </summary>
  internal interface IEntityServerHelper {
    /// <summary>
    /// Callers may omit the work state, in which case null is passed.
    /// </summary>
    EntityManager CreateServerEntityManager(SaveWorkState workState = null);
  }

  /// <summary>
  /// An interface used to manage an <see cref="IEntity"/>'s <see cref="EntityAspect"/>.
  /// </summary>
  public interface IEntitySvcs {
    /// <summary>
    /// Sets the value of the <see cref="EntityAspect"/>. 
    /// </summary>
    /// <param name="aspect">EntityAspect to use as the property value.</param>
    void SetEntityAspect(EntityAspect aspect);
  }

  /// <summary>
  /// Implemented by POCO types needing to have an <see cref="EntityAspect"/> to participate in a <see cref="EntityManager"/>.
  /// </summary>
  public interface IHasPocoEntityAspect {
    /// <summary>
    /// <see cref="EntityAspect"/>
    /// </summary>
    EntityAspect EntityAspect { get; set; }
  }

  /// <summary>
  /// Implemented by an object wishing to intercept "OnPropertyChanged" calls.
  /// </summary>
  public interface IPropertyChangedInterceptor {
    /// <summary>
    /// Associated with the <see cref="INotifyPropertyChanged.PropertyChanged">INotifyPropertyChanged.PropertyChanged event</see>.
    /// </summary>
    /// <param name="e"></param>
    void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e);
  }
  /// <summary>
  /// Implemented by types wishing to participate in property validation custom logic.
  /// </summary>
  public interface IPropertyValidationInterceptor {
    /// <summary>
    /// Occurs after a new value has been validated but before the property is 'set'.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="newValue"></param>
    bool ValidatePropertyBeforeSet(EntityProperty property, object newValue);

    /// <summary>
    /// Occurs after a property is set.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="newValue"></param>
    void ValidatePropertyAfterSet(EntityProperty property, object newValue);
  }

  /// <summary>
  /// Implemented by <see cref="IEntity"/> types that are 
  /// to act as <see cref="NullEntity">null entities</see>. 
  /// </summary>
  public interface IUpdateNullEntity {
    /// <summary>
    /// Updates the null entity so that properties return appropriate values.
    /// </summary>
    void UpdateNullEntity();
  }
}
