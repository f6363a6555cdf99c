using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes that the specified property is the other half of a relationship.
  /// </summary>
  public class InversePropertyAttribute : Attribute {
    /// <summary>
    /// Holds the property name as given; no check is made here.
    /// </summary>
    public InversePropertyAttribute(string property) {
      Property = property;
    }

    /// <summary>
    /// The name of the inverse property.
    /// </summary>
    public string Property { get; private set; }
  }
}
