namespace FensaFen.Util {
  /// <summary>
  /// Indicates that this collection is a collection of <see cref="NamedCollectionItem"/>.
  /// </summary>
  public interface INamedCollection {

    #region Methods

    /// <summary>
    /// Used by <see cref="NamedCollectionItem.Name"/> setter to determine if the proposed
    /// name is already in use.
    /// </summary>
    /// <param name="pItem">Item that's requesting the name change.</param>
    /// <returns>True if the name is already used, False otherwise.</returns>
    bool NameExists(NamedCollectionItem pItem);

    #endregion

  }
}
