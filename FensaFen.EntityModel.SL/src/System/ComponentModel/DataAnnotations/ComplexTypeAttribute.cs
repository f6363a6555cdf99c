using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify that a property should be treated as a complex type with no identity.
  /// </summary> 
  /// <remarks>
  /// If applied to a property of an EntityAspect this property will not captured by EntityManager.Metadatastore.AddEntityType
  /// </remarks>
  public class ComplexTypeAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the ComplexTypeAttribute class.
    /// </summary>
    public ComplexTypeAttribute() {
    }
  }
}
