/*
 * Serializable list of child blocks: Resolve returns an object[] holding each child's result in
 * list order, and GetDataBlocks flattens the nested blocks of every child.
 */
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Collections.Generic;


namespace FensaFen.EntityModel {
  [DataContract]
  internal class ListDataBlock : BaseDataBlock {

    public ListDataBlock(IEnumerable<IDataBlock> blocks) {
      // ToList reads the passed sequence once, so later changes to a lazy source do not reach
      // Blocks.
      Blocks = blocks.ToList();
    }
    #region IDataBlock Members

    [DataMember]
    public List<IDataBlock> Blocks { get; set; }

    public override object Resolve(EntityQueryResult helper) {
      return Blocks.Select(b => b.Resolve(helper)).ToArray();
    }

    public override IEnumerable<IDataBlock> GetDataBlocks() {
      return Blocks.SelectMany(b => b.GetDataBlocks());
    }

    #endregion
  }
}
