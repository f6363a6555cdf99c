namespace FensaFen.Core.ComponentModel {
  /// <summary>
  /// The <b>FensaFen.Core.ComponentModel</b> namespace (imported by entity model files).
  /// </summary>
  [System.Runtime.CompilerServices.CompilerGenerated]
  class NamespaceDoc {
  }
}
