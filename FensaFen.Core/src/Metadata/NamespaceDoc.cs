namespace FensaFen.Core.Metadata {
  /// <summary>
  /// The <b>FensaFen.Core.Metadata</b> namespace (imported by CompositionContext).
  /// </summary>
  [System.Runtime.CompilerServices.CompilerGenerated]
  class NamespaceDoc {
  }
}
