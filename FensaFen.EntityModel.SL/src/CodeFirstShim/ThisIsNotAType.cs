namespace FensaFen.EntityModel.CodeFirstShim {
  /// <summary>
  /// A class so that AddEntityType knows where to look for many of the definitions that the static methods need.
  /// </summary>
  internal class ThisIsNotAType {
  }
}
