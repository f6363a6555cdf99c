using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the inverse navigation property of a relationship.
  /// </summary>
  public class InversePropertyAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the InversePropertyAttribute class.
    /// </summary>
    /// <param name="property">The name of the inverse property.</param>
    public InversePropertyAttribute(string property) {
      // The inverse property name is stored as given. Nothing here checks that such a property
      // exists on the related type.
      Property = property;
    }

    /// <summary>
    /// Gets the property name specified in InversePropertyAttribute.
    /// </summary>
    public string Property { get; private set; }
  }
}
