namespace FensaFen.Core.Aop {
  /// <summary>
  /// The <b>FensaFen.Core.Aop</b> namespace (imported by entity model files).
  /// </summary>
  [System.Runtime.CompilerServices.CompilerGenerated]
  class NamespaceDoc {
  }
}
