using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify that a property or class is not mapped to the database.
  /// </summary>
  public class NotMappedAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the NotMappedAttribute class.
    /// </summary>
    public NotMappedAttribute() {
    }
  }
}
