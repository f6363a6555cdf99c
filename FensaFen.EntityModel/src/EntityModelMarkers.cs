namespace FensaFen.EntityModel {

  /// <summary>
  /// Marks the class of a model that describes its entity relations; <see cref="EntityMetadataStore"/>
  /// creates one instance of each such class it finds in a model assembly.
  /// </summary>
  public interface IEntityRelations {
  }

  /// <summary>
  /// Marks a type that is to be sent over the wire as a WCF known type (see <see cref="KnownTypeHelper"/>).
  /// </summary>
  public interface IKnownType {
  }

  /// <summary>
  /// Marks an entity type whose instances form a fixed enumeration; queries for it are answered from the cache once loaded.
  /// </summary>
  public interface IEntityEnum {
  }
}
