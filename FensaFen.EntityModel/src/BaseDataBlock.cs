using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// An abstract base class that defines a contract for IDataBlock.
  /// It also implements the "GetDataBlocks" method as a default method that only returns "this".
  /// </summary>
  [DataContract]
  public abstract class BaseDataBlock : IDataBlock {


    /// <summary>
    /// Implements Resolve on this IDataBlock
    /// </summary>
    /// <param name="helper">an EntityQueryResult. (contains an EntityCache, an EntityQuery, and a raw-result object)</param>
    /// <returns>
    /// Depends on the type of query that you construct the DataBlockTracker.
    /// If DataBlockTracker is constructed via a Query returning a List, the returned value is an "IEnumerable&lt;TEntity&gt;".
    /// If DataBlockTracker is constructed via a Query returning a single entity, the returned value is an "TEntity" instance.
    /// </returns>
    public abstract object Resolve(EntityQueryResult helper);

    /// <summary>
    /// Simply returns this object embedded within an IEnumberable, does not recursively expand the DataBlock.
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerable<IDataBlock> GetDataBlocks() {
      // This is a deferred iterator, so nothing runs until it is enumerated, and each enumeration
      // yields exactly one item.
      yield return this;
    }


  }
}
