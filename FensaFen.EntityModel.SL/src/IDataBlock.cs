using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A block of data returned by a query.
  /// </summary>
  public interface IDataBlock {
    /// <summary>
    /// Turns this block into result objects, using the query result it is given.
    /// </summary>
    object Resolve(EntityQueryResult helper);
    IEnumerable<IDataBlock> GetDataBlocks();
  }

  /// <summary>
  /// A data block that can list the entities it holds.
  /// </summary>
  internal interface IEntityDataBlock : IDataBlock {
    IEnumerable<object> GetEntities();
  }

  internal interface IDataSourceResultGroup {
    /// <summary>
    /// Sets the group key and its member elements in one call.
    /// </summary>
    void Initialize(object key, IEnumerable elements);
  }
}
