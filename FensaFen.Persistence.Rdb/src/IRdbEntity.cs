namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// Entities capable of working with the Rdb persistence model must implement these members.
  /// </summary>
  public interface IRdbEntity {
    /// <summary>
    /// Returns the WHERE clause for finding the object in the database using custom sql.  If <c>null</c>, it means
    /// that the primary keys will be used for pulling the row out of the database.
    /// </summary>
    string SqlWhereClause { get; }
    /// <summary>
    /// Returns true if custom sql must use SELECT DISTINCT format rather than SELECT to avoid
    /// receiving duplicate rows when doing a join or pull mulitple column descriptors based on a primary key.
    /// </summary>
    bool ForceSqlDistinct { get;}
  }
}
