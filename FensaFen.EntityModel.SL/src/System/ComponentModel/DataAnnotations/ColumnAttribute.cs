using System;

namespace System.ComponentModel.DataAnnotations {
  /// <summary>
  /// Attribute class used to specify the column mapping.
  /// </summary>
  /// <remarks>
  /// Only a Name is specified as part of this attribute. All other column attributes, 
  /// ie. column size and column type are defined as attributes on the property itself.
  /// <para>
  /// This sample contains part of an Entity class definition defining a table with id, description, and name columns:
  /// </para>
  /// <code>
  /// [Table("Locations", Schema="HOME")]
  /// public class Location {
  /// 
  ///   [Column("ID_")]      
  ///   [Key()]
  ///   [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
  ///   public int Id { get; set; }
  ///    
  ///   [Column("DSC0")]  
  ///   [MaxLength(20)]      
  ///   public string Description { get; set; }
  ///   
  ///   [Column("NMR")]      
  ///   [MaxLength(40)]  
  ///   [Required()]
  ///   public string Name { get; set; } 
  /// }
  /// </code>
  /// </remarks>
  public class ColumnAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the ColumnAttribute class.
    /// </summary>
    public ColumnAttribute() { }

    /// <summary>
    /// Initializes a new instance of the ColumnAttribute class.
    /// </summary>
    /// <param name="name">
    /// Name: Specifies the column name to be used in the database.
    /// </param>
    public ColumnAttribute(string name) {
      // The name may be null or empty; this attribute stores it without checks. Order and TypeName
      // are left at 0 and null unless set as named arguments.
      Name = name;
    }

    /// <summary>
    /// Gets the column name specified in ColumnAttribute.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Gets or sets the position of the column in a composite key.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Gets or sets the non-default database type to use for a column.
    /// </summary>
    public string TypeName { get; set; }
  }
}
