namespace FensaFen.Core {
  /// <summary>
  /// Documentation holder for the Core namespace.
  /// </summary>
  public class NamespaceDoc{ }
}
