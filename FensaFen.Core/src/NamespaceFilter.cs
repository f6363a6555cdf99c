namespace FensaFen.Core {
  /// <summary>
  /// A namespace accepted or rejected by the trace filters (see <see cref="TraceFns"/>).
  /// </summary>
  public class NamespaceFilter {
    public NamespaceFilter(NamespaceFilterMode mode, string pNamespace) {
      Mode = mode;
      Namespace = pNamespace ?? string.Empty;
    }

    public NamespaceFilterMode Mode { get; private set; }

    public string Namespace { get; private set; }
  }
}
