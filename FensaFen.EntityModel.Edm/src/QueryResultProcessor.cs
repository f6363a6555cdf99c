/*
 * Turns a query result object into a tree of IDataBlock instances, choosing the block kind from
 * the runtime or declared type. Process is the single entry point and the hub of the recursion:
 * groupings, lists of generic enumerables and anonymous-type tuples call back into Process for
 * their keys, elements or members. Entities, predefined types and all other types end in leaf
 * blocks. The class keeps no state, so one instance can be reused. Recursive calls pass a null
 * NavigationContext, so only blocks built directly by the top-level call receive the caller's
 * context.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

#endregion

namespace FensaFen.EntityModel.Edm
{
    internal class QueryResultProcessor
    {
        #region Constructor

        public QueryResultProcessor() { }

        #endregion

        #region Public Methods

        public IDataBlock Process(object item, Type elementType, NavigationContext context, bool isTopLevel = false)
        {
            Type type;
            if (isTopLevel)
            {
                // At top level the item's runtime type wins, so a concrete subtype is processed as
                // itself. elementType is kept to override the element type of a top-level list.
                type = item != null ? item.GetType() : elementType;
            }
            else
            {
                // Nested calls prefer the declared type, such as a tuple member's property type,
                // and fall back to the runtime type.
                type = elementType ?? (item != null ? item.GetType() : null);
                // Cleared so that a nested list's element type is derived from the list type
                // itself.
                elementType = null;
            }

            if (type == null)
            {
                // A null item with no declared type becomes a primitive block with a null type.
                return ProcessPrimitive(item, type);
            }

            // Group is IEnumerable so check grouping first.
            var isGrouping = TypeFns.IsGroupingType(type);
            if (isGrouping)
            {
                return ProcessGroup(item, type);
            }

            // Handling enumerable types.
            Type itemType;
            IEnumerable list;
            // Arrays and non-generic collections such as string fail IsGenericType. They fall
            // through to the single-item branches, which classify them by their own type.
            var isGenericEnumerableType = IsGenericEnumerableType(type);
            if (isGenericEnumerableType)
            {
                list = item as IEnumerable;
                itemType = elementType ?? TypeFns.GetElementType(type);
                // A list of generic enumerables, such as List<List<int>>, becomes a ListDataBlock
                // of recursively processed inner lists.
                if (IsGenericEnumerableType(itemType))
                {
                    return ProcessList(list, itemType);
                }
            }
            else
            {
                list = null;
                itemType = type;
            }

            // Handle entity types.
            if (typeof(IEntity).IsAssignableFrom(itemType))
            {
                if (isGenericEnumerableType)
                {
                    return new EntitiesDataBlock(list, itemType, context);
                }
                return new EntityDataBlock(item as IEntity, context);
            }
            // Handle predefined types.
            else if (TypeFns.IsPredefinedType(itemType, true))
            {
                if (isGenericEnumerableType)
                {
                    return ProcessPrimitives(list, itemType);
                }
                return ProcessPrimitive(item, itemType);
            }
            // Handle tuple types.
            else if (AnonymousFns.IsAnonymousType(itemType, true))
            {
                if (isGenericEnumerableType)
                {
                    return ProcessTuples(list, itemType);
                }
                return ProcessTuple(item, itemType);                
            }
            // Handle UDT types.
            else
            {
                if (isGenericEnumerableType)
                {
                    return ProcessUdts(list, itemType);
                }
                return ProcessUdt(item, itemType);
            }
        }

        #endregion

        #region Private Method

        private IDataBlock ProcessList(IEnumerable items, Type itemType)
        {
            // Select is lazy, so inner items are processed only when the sequence is enumerated,
            // unlike ProcessGroup, which materializes with ToList.
            var dataBlocks = items.Cast<object>().Select(o => Process(o, itemType, null));
            return new ListDataBlock(dataBlocks);
        }

        private IDataBlock ProcessGroup(object group, Type groupType)
        {
            var groupingInteface = TypeFns.GetGroupingInterface(groupType);
            var groupTypes = groupingInteface.GetGenericArguments();
            // The grouping interface's generic arguments are read in order: key type, then element
            // type.
            var keyType = groupTypes[0];
            var elementType = groupTypes[1];

            var keyProperty = (PropertyInfo)TypeFns.FindPropertyOrField(groupType, "Key", true, false);
            var groupKeyValue = keyProperty.GetGetMethod().Invoke(group, new object[0]);
            // The key and each element are processed with no declared type, so their runtime types
            // decide the block kind.
            var keyDataBlock = Process(groupKeyValue, null, null);
            var elementDataBlocks =
                (group as IEnumerable)
                .Cast<object>()
                .Select(i => Process(i, null, null))
                .ToList();

            return new GroupDataBlock(keyDataBlock, keyType, elementDataBlocks, elementType);
        }

        private IDataBlock ProcessPrimitives(IEnumerable items, Type itemType)
        {
            return new PrimitivesDataBlock(items, itemType);
        }

        private PrimitiveDataBlock ProcessPrimitive(object item, Type type)
        {
            return new PrimitiveDataBlock(item, type);
        }

        private IDataBlock ProcessTuples(IEnumerable items, Type itemType)
        {
            var tuplesDataBlock = new TuplesDataBlock();

            // Properties are fetched once and reused for every tuple, which relies on each
            // deconstructed vector sharing the same member order.
            var tuples = AnonymousFns.DeconstructMany(items, false, itemType);
            var properties = GetProperties(itemType);
            foreach (var tuple in tuples)
            {
                var tupleDataBlock = ProcessTuple(tuple, properties);
                tuplesDataBlock.Add(tupleDataBlock);
            }
            return tuplesDataBlock;
        }

        private TupleDataBlock ProcessTuple(object item, Type itemType)
        {
            var tuple = AnonymousFns.Deconstruct(item, false);
            var properties = GetProperties(itemType);
            return ProcessTuple(tuple, properties);
        }

        private TupleDataBlock ProcessTuple(object[] vector, PropertyInfo[] properties)
        {
            var tupleDataBlock = new TupleDataBlock();
            // Values pair with properties by index, so Deconstruct's value order must match
            // GetProperties. A vector longer than the property array throws
            // IndexOutOfRangeException.
            for (var i = 0; i < vector.Length; i++)
            {
                var dataBlock = Process(vector[i], properties[i].PropertyType, null);
                tupleDataBlock.Add(dataBlock);
            }
            return tupleDataBlock;
        }

        private static PropertyInfo[] GetProperties(Type type)
        {
            // Dynamic types take their property list from DynamicTypeInfo rather than from plain
            // reflection.
            if (DynamicTypeInfo.IsDynamicType(type))
            {
                var typeInfo = DynamicTypeInfo.FindOrCreate(type);
                return typeInfo.Properties.ToArray();
            }
            return type.GetProperties();
        }

        private IDataBlock ProcessUdts(IEnumerable items, Type itemType)
        {
            // Types that are not entities, predefined types or anonymous types are wrapped
            // unconverted.
            return new PassthruDataBlock(items, itemType);            
        }

        private IDataBlock ProcessUdt(object item, Type itemType)
        {
            return new PassthruDataBlock(item);
        }

        private bool IsGenericEnumerableType(Type type)
        {
            // Both conditions must hold, so List<T>, IQueryable<T> and Dictionary<K,V> qualify,
            // while a non-generic ArrayList does not.
            return type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type);
        }

        #endregion
    }
}
