using System;

namespace FensaFen.Util {

  /// <summary>
  /// IPropertyAdapter is implemented by classes that provide special-purpose value
  /// access to an entity's properties and relationship lists.
  /// </summary>
  public interface IPropertyAdapter {
    /// <summary>
    /// Returns whether the adapter is read-only.
    /// </summary>
    bool ReadOnly { get; }

    /// <summary>
    /// Gets the value of the property.
    /// </summary>
    /// <param name="pObject">Object.</param>
    object GetValue(Object pObject);

    /// <summary>
    /// Sets the value of the property.
    /// </summary>
    /// <param name="pObject">Object.</param>
    /// <param name="pValue">Value.</param>
    void SetValue(Object pObject, Object pValue);

    /// <summary>
    /// Gets the property type.
    /// </summary>
    Type GetPropertyType();
  }

}
