using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes that the given property should be used as a foreign key for
  /// a given navigation property.
  /// </summary>
  public class ForeignKeyAttribute : Attribute {
    /// <summary>
    /// Holds the name as given; nothing here checks that it exists.
    /// </summary>
    public ForeignKeyAttribute(string name) {
      Name = name;
    }

    /// <summary>
    /// The name of the foreign key for the navigation property.
    /// </summary>
    public string Name { get; private set; }
  }
}
