using System;

namespace FensaFen.EntityModel.CodeFirstShim {

  /// <summary>
  /// Denotes that the class or property should be excluded from database mapping. 
  /// </summary>
  public class NotMappedAttribute : Attribute {
  }
}
