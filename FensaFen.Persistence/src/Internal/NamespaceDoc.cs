namespace FensaFen.Persistence.Internal {
  /// <summary>
  /// Holds the persistence types meant for the framework's own assemblies rather than for applications.
  /// </summary>
  internal class NamespaceDoc {
  }
}
