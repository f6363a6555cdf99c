using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes that a class should be configured with the database as a type that
  /// can be used as the type of a property on an entity in the same way as 
  /// ComplexTypes defined via fluent API.
  /// </summary>
  public class ComplexTypeAttribute : Attribute {
  }
}
