/*
 * Blocks resolve against an EntityQueryResult and expose nested blocks; the internal variant also
 * yields its entities.
 */
using System;
using System.Collections.Generic;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  public interface IDataBlock {
    Object Resolve(EntityQueryResult helper);

    IEnumerable<IDataBlock> GetDataBlocks();
  }

  internal interface IEntityDataBlock : IDataBlock {
    IEnumerable<object> GetEntities();
  }
}
