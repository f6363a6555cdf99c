using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Common surface for objects whose property values are read and written through the entity
  /// model.
  /// </summary>
  public interface IStructuralObject {

    /// <summary>
    /// The serialization context this object is currently using.  May be <see langword="null"/> when an object is first created.
    /// </summary>
    SerializationContext SerializationContext { get; }

    /// <summary>
    /// The EntityGroup this structural object belongs to.
    /// </summary>
    EntityGroup EntityGroup { get; }

    /// <summary>
    /// The VerifierEngine for this entity.
    /// </summary>
    VerifierEngine VerifierEngine { get; }

    /// <summary>
    /// Reads the stored value for a version directly, bypassing the property interceptors.
    /// </summary>
    object GetValueRaw(DataEntityProperty property, EntityVersion version);

    /// <summary>
    /// Writes the stored value directly, with no validation or change notification; use
    /// SetValueWithChangeNotification when listeners must see the change.
    /// </summary>
    void SetValueRaw(DataEntityProperty property, object newValue);

    /// <summary>
    /// Whether a new property value is valid relative to the current state of the entity.
    /// </summary>
    /// <param name="property">The property for which to validate the updated value.</param>
    /// <param name="newValue">The new value for the property.</param>
    /// <returns><c>true</c> if the new property value is valid; <c>false</c> otherwise.</returns>
    bool ValidatePropertyBeforeSet(EntityProperty property, object newValue);

    /// <summary>
    /// Updates the entity's internal validation state after the property value has been updated.
    /// </summary>
    /// <param name="property">The property that has been updated.</param>
    /// <param name="newValue">The new value for the property.</param>
    void ValidatePropertyAfterSet(EntityProperty property, object newValue);

    /// <summary>
    /// Sets the value of a <see cref="DataEntityProperty"/>, raising a change notificaiton where appropriate.
    /// </summary>
    /// <param name="property">The <see cref="DataEntityProperty"/> for which to set a value.</param>
    /// <param name="newValue">The value to set.</param>
    void SetValueWithChangeNotification(DataEntityProperty property, object newValue);
  }

}
