namespace FensaFen.Core.Util {
  /// <summary>
  /// The <b>FensaFen.Core.Util</b> namespace (imported by entity model files).
  /// </summary>
  [System.Runtime.CompilerServices.CompilerGenerated]
  class NamespaceDoc {
  }
}
