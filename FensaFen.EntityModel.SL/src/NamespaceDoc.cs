namespace FensaFen.EntityModel {
  /// <summary>
  /// NamespaceDoc class provides documentation for the FensaFen.EntityModel namespace.
  /// </summary>
  /// <remarks>
  /// See <see cref="FensaFen.EntityModel" /> for an overview.
  /// </remarks>
  public class NamespaceDoc {}
}
