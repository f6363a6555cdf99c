/*
 * Wraps one data block for data-contract serialization. The known-type list lets the
 * interface-typed DataBlock member be deserialized as any of the listed concrete block types. The
 * class also pulls entities out of whatever blocks it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace FensaFen.EntityModel {
  [DataContract]
  [KnownType(typeof(PrimitivesDataBlock))]
  [KnownType(typeof(EntitiesDataBlock))]
  [KnownType(typeof(ListDataBlock))]
  [KnownType(typeof(EntityDataBlock))]
  [KnownType(typeof(PrimitiveDataBlock))]
  [KnownType(typeof(TupleDataBlock))]
  [KnownType(typeof(TuplesDataBlock))]
  [KnownType(typeof(PassthruDataBlock))]
  [KnownType(typeof(GroupDataBlock))]
  public class DataQueryResult {
    public DataQueryResult(IDataBlock dataBlock) {
      DataBlock = dataBlock;
    }

    [DataMember]
    public IDataBlock DataBlock { get; set; }

    /// <summary>
    /// Only blocks that implement IEntityDataBlock add entities; other blocks are skipped. A null
    /// DataBlock throws here.
    /// </summary>
    public IEnumerable<Object> GetEntities() {
      return DataBlock.GetDataBlocks().OfType<IEntityDataBlock>().SelectMany(b => b.GetEntities());
    }
 }
}
