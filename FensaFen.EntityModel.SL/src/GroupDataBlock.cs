/*
 * Serializable block for one group of a grouped result, made of a key block, a list of item
 * blocks, and their key and item types. Resolve resolves the key and every item against the same
 * EntityQueryResult. It then builds a DataSourceResultGroup of KeyType and ItemType and
 * initializes it with them. GetDataBlocks gathers the nested blocks of the key first, then those
 * of each item in list order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  internal class GroupDataBlock : BaseDataBlock {

    internal GroupDataBlock(IDataBlock keyBlock, Type keyType, List<IDataBlock> itemBlocks, Type itemType) {
      KeyBlock = keyBlock;
      ItemBlocks = itemBlocks;
      KeyType = keyType;
      ItemType = itemType;
    }

    internal Type KeyType { get; set; }

    [DataMember]
    internal ITypeWrapper KeyTypeWrapper {
      get {
        return WrapperFns.CreateTypeWrapper(KeyType);
      }
      set {
        KeyType = value.Type;
      }
    }

    [DataMember]
    internal IDataBlock KeyBlock { get; set; }
    internal Type ItemType { get; set; }

    [DataMember]
    internal ITypeWrapper ItemTypeWrapper {
      get {
        // Anonymous item types are written as object[], so after reading back, ItemType is that
        // wrapped type rather than the anonymous one.
        if (AnonymousFns.IsAnonymousType(ItemType, true)) {
          return WrapperFns.CreateTypeWrapper(typeof(object[]));
        } else {
          return WrapperFns.CreateTypeWrapper(ItemType);
        }
      }
      set {
        ItemType = value.Type;
      }
    }

    [DataMember]
    internal List<IDataBlock> ItemBlocks { get; set; }


    public override object Resolve(EntityQueryResult helper) {
      var key = KeyBlock.Resolve(helper);
      // Select is lazy, so the item blocks are resolved when values is enumerated, not on this
      // line.
      IEnumerable<object> values = ItemBlocks.Select(b => b.Resolve(helper));
      var grouping = (IDataSourceResultGroup)TypeFns.ConstructGenericInstance(typeof(DataSourceResultGroup<,>), new Type[] { KeyType, ItemType });
      grouping.Initialize(key, values);
      return grouping;
    }


    public override IEnumerable<IDataBlock> GetDataBlocks() {

      var q = KeyBlock.GetDataBlocks().Concat(ItemBlocks.SelectMany(b => b.GetDataBlocks()));

      return q;
    }
  }
}
