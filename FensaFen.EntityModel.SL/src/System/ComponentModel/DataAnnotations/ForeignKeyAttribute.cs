using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the foreign key of a relationship.
  /// </summary>
  public class ForeignKeyAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the ForeignKeyAttribute class.
    /// </summary>
    /// <param name="name">The name of the foreign key.</param>
    public ForeignKeyAttribute(string name) {
      // The name is stored without validation. A null or empty value is kept as given.
      Name = name;
    }

    /// <summary>
    /// Gets the name specified in ForeignKeyAttribute.
    /// </summary>
    public string Name { get; private set; }
  }
}
