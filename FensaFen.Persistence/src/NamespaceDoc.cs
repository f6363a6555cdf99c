namespace FensaFen.Persistence {
  /// <summary>
  /// Defines all of the rudimentary interfaces and entity level base classes used by FensaFen Persistence </summary>
  /// <remarks>Note that most of these classes are abstract base classes and are expected to be overriden by
  /// GenBlade generated entity classes.
  /// </remarks>
  public class NamespaceDoc {
  }
}
