/*
 * Two serializable data blocks turn stored pieces of a query result back into values.
 * ListDataBlock resolves each child block against the same EntityQueryResult and returns the
 * values as an object array. GroupDataBlock resolves a key block and a list of item blocks and
 * wraps them in a DataSourceResultGroup built for the key and item types. Both report their
 * children's own blocks through GetDataBlocks, so a caller can reach every nested block.
 */
namespace FensaFen.EntityModel {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Runtime.Serialization;
    using FensaFen.Core;
    using FensaFen.Validation;

    [DataContract]
    internal class ListDataBlock : BaseDataBlock {

        public ListDataBlock(IEnumerable<IDataBlock> blocks) {
            // ToList copies the incoming sequence into a list once, and that list is the member
            // that gets serialized.
            Blocks = blocks.ToList();
        }

        [DataMember]
        public List<IDataBlock> Blocks {
            get;
            set;
        }

        public override object Resolve(EntityQueryResult helper) {
            // Resolution runs eagerly in Blocks order, and the result is always an object array;
            // an empty Blocks list gives an empty array.
            var result = Blocks.Select(b => b.Resolve(helper)).ToArray();
            return result;
        }

        public override IEnumerable<IDataBlock> GetDataBlocks() {
            return Blocks.SelectMany(b => b.GetDataBlocks());
        }
    }

    [DataContract]
    internal class GroupDataBlock : BaseDataBlock {

        internal GroupDataBlock(IDataBlock keyBlock, Type keyType, List<IDataBlock> itemBlocks, Type itemType) {
            KeyBlock = keyBlock;
            ItemBlocks = itemBlocks;
            KeyType = keyType;
            ItemType = itemType;
        }

        /// <summary>
        /// KeyType is not a data member; it crosses serialization only through KeyTypeWrapper.
        /// </summary>
        internal Type KeyType {
            get;
            set;
        }

        [DataMember]
        internal ITypeWrapper KeyTypeWrapper {
            get {
                // An anonymous key type is written as an object[] wrapper, and the setter takes
                // KeyType from whatever type the incoming wrapper carries.
                if (AnonymousFns.IsAnonymousType(KeyType, true)) {
                    return WrapperFns.CreateTypeWrapper(typeof(object[]));
                } else {
                    return WrapperFns.CreateTypeWrapper(KeyType);
                }
            }
            set {
                KeyType = value.Type;
            }
        }

        [DataMember]
        internal IDataBlock KeyBlock {
            get;
            set;
        }

        internal Type ItemType {
            get;
            set;
        }

        [DataMember]
        internal ITypeWrapper ItemTypeWrapper {
            get {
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
        internal List<IDataBlock> ItemBlocks {
            get;
            set;
        }

        public override object Resolve(EntityQueryResult helper) {
            var key = this.KeyBlock.Resolve(helper);
            // This is a deferred query, so the item blocks are resolved only when Initialize
            // enumerates it.
            var items = this.ItemBlocks.Select(b => b.Resolve(helper));
            // The group type is built by reflection, e.g. KeyType int and ItemType Order give
            // DataSourceResultGroup<int, Order>.
            var result = (IDataSourceResultGroup)TypeFns.ConstructGenericInstance(typeof(DataSourceResultGroup<,>), this.KeyType, this.ItemType);
            result.Initialize(key, items);
            return result;
        }

        public override IEnumerable<IDataBlock> GetDataBlocks() {

            // The key block's blocks come first, followed by each item block's blocks in list
            // order.
            return KeyBlock.GetDataBlocks().Concat(this.ItemBlocks.SelectMany(b => b.GetDataBlocks()));
        }
    }
}
