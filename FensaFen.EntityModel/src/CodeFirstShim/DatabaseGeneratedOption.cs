namespace FensaFen.EntityModel.CodeFirstShim {
  /// <summary>
  /// Describes a DatabaseGeneratedOption.
  /// </summary>
  /// <remarks>
  /// Close match of the Code First DatabaseGeneratedOption: https://msdn.microsoft.com/en-us/library/system.componentmodel.dataannotations.schema.databasegeneratedoption.aspx.      
  /// </remarks>
  public enum DatabaseGeneratedOption {

    /// <summary>
    /// No DatabaseGeneratedOption.
    /// </summary>
    None = 0,

    /// <summary>
    /// Identity DatabaseGeneratedOption.
    /// </summary>
    Identity,

    /// <summary>
    /// Computed DatabaseGeneratedOption.
    /// </summary>
    Computed,
  }
}
