using System.Diagnostics.CodeAnalysis;

namespace FensaFen.Persistence {
  /// <summary>
  /// Defines the methods required to support a primary key generator.
  /// </summary>
  public interface IIdGenerator {

    /// <summary>
    /// Gets temporary identifiers.
    /// </summary>
    UniqueIdCollection TempIds { get; }

    /// <summary>
    /// Determines whether an IIdGenerator is applicable to the specified IDataSourceKey.
    /// </summary>
    /// <param name="pDsKey">The specified IDataSourceKey.</param>
    /// <returns>True if the IDataSourceKey can be handled by this generator, otherwise false.</returns>
    bool IsApplicable(FensaFen.Util.IDataSourceKey pDsKey);

    /// <summary>
    /// Gets the next identifier.
    /// </summary>
    /// <param name="pColumn">The specified EntityColumn.</param>
    /// <returns>The next id.</returns>
    object GetNextTempId(EntityColumn pColumn);

    /// <summary>
    /// Determines whether the specified UniqueId is a temporary id.
    /// </summary>
    /// <param name="pUniqueId">The specified UniqueId.</param>
    /// <returns>True if the UniqueId is temporary, otherwise false.</returns>
    bool IsTempId(UniqueId pUniqueId);

    /// <summary>
    /// Resets this instance.
    /// </summary>
    void Reset();

    /// <summary>
    /// Gets a UniqueIdMap for the specified TempIds and IDataSourceKey.
    /// </summary>
    /// <param name="pTempIds">The temporary identifiers.</param>
    /// <param name="pDataSourceKey">The specified data source key.</param>
    /// <returns>The newly created UniqueIdMap</returns>
    UniqueIdMap GetRealIdMap(UniqueIdCollection pTempIds, FensaFen.Util.IDataSourceKey pDataSourceKey);
  }

  /// <summary>
  /// Extends and IIdGenerator to support simulating identity columns.
  /// </summary>
  public interface IIdentityIdGenerator : IIdGenerator {
    /// <summary>
    /// Gets or sets the next IdGenerator to use in a chain of generators.
    /// </summary>
    IIdGenerator NextIdGenerator { get; set; }
  }
}
