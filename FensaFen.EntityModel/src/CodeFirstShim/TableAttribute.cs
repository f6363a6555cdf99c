using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  ///  Denotes that a class should be configured with the database using a given table name and schema. 
  /// </summary>
  public class TableAttribute : Attribute {
    /// <summary>
    /// Schema stays null unless set.
    /// </summary>
    public TableAttribute(string name) {
      Name = name;
    }
    
    /// <summary>
    /// The name of the table the class is mapped to.
    /// </summary>
    public String Name { get; private set; }

    /// <summary>
    /// The schema of the table the class is mapped to.
    /// </summary>
    public String Schema { get; set; }
  }
}
