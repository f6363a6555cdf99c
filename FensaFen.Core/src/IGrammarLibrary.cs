namespace FensaFen.Core {
  /// <summary>
  /// A library of grammar functions (such as Plural) called by name from <see cref="GrammarString"/> format strings.
  /// </summary>
  public interface IGrammarLibrary {
  }
}
