namespace FensaFen.Util {
  /// <summary>
  /// The <b>FensaFen.Util</b> namespace (imported by some verifier files; nothing in it is used here).
  /// </summary>
  [System.Runtime.CompilerServices.CompilerGenerated]
  class NamespaceDoc {
  }
}
