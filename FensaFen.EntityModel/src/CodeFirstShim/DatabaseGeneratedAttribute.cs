using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes how values for a column should be generated.
  /// </summary>
  public class DatabaseGeneratedAttribute : Attribute {
    /// <summary>
    /// The option is fixed at construction.
    /// </summary>
    public DatabaseGeneratedAttribute(DatabaseGeneratedOption option) {
      DatabaseGeneratedOption = option;
    }

    public DatabaseGeneratedOption DatabaseGeneratedOption { get; private set; }
  }
}
