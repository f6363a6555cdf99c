using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the table mapping.
  /// </summary>
  public class TableAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the TableAttribute class.
    /// </summary>
    /// <param name="name">The table name to be used in the database.</param>
    public TableAttribute(string name) {
      // The schema stays null unless it is set as a named argument, for example Schema = "HOME".
      Name = name;
    }

    /// <summary>
    /// Gets the table name specified in TableAttribute.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Gets or sets the schema of the table.
    /// </summary>
    public string Schema { get; set; }
  }
}
