namespace FensaFen.Persistence {

  /// <summary>
  /// Declares the contracts required to refresh an EntityManager instance after a successful save operation.
  /// </summary>
  public interface IRefresh {

    /// <summary>
    /// Gets or sets a value indicating whether the entity needs refreshing.
    /// </summary>
    bool NeedsRefreshing { get; set; }
  }
}
