namespace FensaFen.Persistence {
  /// <summary>
  /// Marks an entity type whose rows form a fixed list (an enumeration table); the
  /// <see cref="PersistenceManager"/> always fetches such a type in full.
  /// </summary>
  public interface IEntityEnum {
  }
}
