using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contract to be implemented by the id generator.
  /// </summary>
  [InterfaceExport(typeof(IIdGenerator))]
  public interface IIdGenerator {

    /// <summary>
    /// Is the id generation applicable to this data source key?
    /// </summary>
    bool IsApplicable(IDataSourceKey dataSourceKey);

    /// <summary>
    /// Return a temporary Id.
    /// </summary>
    /// <param name="property">The property for which the Id should be generated.</param>
    /// <returns>A unique temporary Id</returns>
    object GetNextTempId(DataEntityProperty property);

     /// <summary>
     /// Returns true if the entity identifier is a temporary id, and not a real id.
     /// </summary>
     /// <returns><c>true</c> if we're dealing with a temporary id.</returns>
     bool IsTempId(UniqueId uniqueId);

     /// <summary>
     /// The temporary ids waiting to be replaced.
     /// </summary>
     UniqueIdCollection TempIds { get; }

     /// <summary>
     /// Resets the id generator.
     /// </summary>
     void Reset();

     /// <summary>
     /// Returns a map of temporary ids to real ids.
     /// </summary>
     /// <param name="tempIds">The temporary ids for which real ids are requested.</param>
     /// <param name="dataSourceKey">The key of the data source against which to resolve real ids</param>
     /// <returns>A <see cref="UniqueIdMap"/> of temporary ids to real ids.</returns>
     UniqueIdMap GetRealIdMap(UniqueIdCollection tempIds, IDataSourceKey dataSourceKey);
  }

  /// <summary>
  /// Specialized <see cref="IIdGenerator">Id generator</see> that can be chained to another one.
  /// </summary>
  public interface IIdentityIdGenerator : IIdGenerator {

    /// <summary>
    /// The next id generator in the chain.
    /// </summary>
    IIdGenerator NextIdGenerator { get; set; }
  }
}
