using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes that a property or class should be configured with the database using the given column name.
  /// </summary>
  public class ColumnAttribute : Attribute {
    /// <summary>
    /// Without a name, Name stays null.
    /// </summary>
    public ColumnAttribute() { }
    public ColumnAttribute(string name) {
      Name = name;
    }

    /// <summary>
    /// The name of the column the property is mapped to.
    /// </summary>
    public String Name { get; private set; }

    /// <summary>
    /// The zero-based order of the column the property is mapped to.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// The provider-specific name of the type used to store the
    /// column the property is mapped to.
    /// </summary>
    public string TypeName { get; set; }
  }
}
