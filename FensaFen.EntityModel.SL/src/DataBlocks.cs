using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel
{

  /// <summary>
  /// Base class for blocks of data materialized from query results. 
  /// </summary>
  [DataContract]
  public abstract class BaseDataBlock : IDataBlock {

    /// <summary>
    /// Resolves the underlying data into an object after the <see cref="EntityQueryResult"/>
    /// passed in as a parameter has been updated to reference this block.
    /// </summary>
    /// <param name="helper">An EntityQueryResult that must reference this block.</param>
    /// <returns></returns>
    public abstract object Resolve(EntityQueryResult helper);    

    /// <summary>
    /// Returns all nested DataBlocks contained within this DataBlock. Base class implementation returns this instance alone.
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerable<IDataBlock> GetDataBlocks() {
      // Yields only this block. Blocks that hold nested blocks must override this.
      yield return this;
    }
  }

  /// <summary>
  /// Treats its value as a already resolved data block; Used to insert a value in a data block containing other references.
  /// </summary> 
  [DataContract]
  internal class PassthruDataBlock : BaseDataBlock {

    /// <summary>
    ///  Constructor for a PassThruDataBlock holding an indivisible value.
    /// </summary>
    /// <param name="value"></param>
    public PassthruDataBlock(object value) {
      this.Value = value;
      // A null value leaves ItemType null.
      if (value != null) {
        this.ItemType = value.GetType();
      }
    }

    /// <summary>
    /// Constructor for PassthruDataBlock holding a collection of items. 
    /// </summary>
    /// <param name="items"></param>
    /// <param name="itemType"></param>
    public PassthruDataBlock(IEnumerable items, Type itemType) {
      this.ItemType = itemType;
      var collectionType = items.GetType();
      // Only an exact List<T> is kept as given. Arrays and other collections are copied into a
      // List<itemType> and flagged. For example, an int[] {1, 2} with itemType int becomes
      // List<int> {1, 2} with RequiresListConversion true.
      if (collectionType.IsGenericType && (collectionType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))) {
        this.Value = items;
        this.RequiresListConversion = false;
      }
      else {
        // convert arbitrary collection to a List.
        var list = (System.Collections.IList)TypeFns.ConstructGenericInstance(typeof(System.Collections.Generic.List<>), new Type[] { itemType });
        items.Cast<Object>().ForEach(v => list.Add(v));
        this.Value = list;
        this.RequiresListConversion = true;
      }
    }

    /// <summary>
    /// Returns the underlying value.
    /// </summary>
    [DataMember]
    public object Value { get; set; }

    /// <summary>
    /// Returns the underlying ItemType
    /// </summary>
    public Type ItemType { get; set; } // cannot mark as DataMember, because this can be null for anons

    /// <summary>
    /// Serialized with Value so that the receiving side knows to rebuild the result list.
    /// </summary>
    [DataMember]
    internal bool RequiresListConversion { get; set; }

    /// <summary>
    /// Resolves the underlying data into a value after the <see cref="EntityQueryResult"/>
    /// passed in as a parameter has been updated to reference this block.
    /// </summary>
    /// <param name="helper">An EntityQueryResult that must reference this block.</param>
    /// <returns></returns>
    public override object Resolve(EntityQueryResult helper) {
      // Update our helper's DataSet to reference this instance, must be called before we use this instance's value.
      helper.UpdateDataSet(this);
      if (RequiresListConversion) {
        // can be an array or a non-observable collection ( if we reset the entire query cache).
        var itemType = TypeFns.GetGenericArgument(Value.GetType());
        var list = DataBlockFns.MakeResultList(itemType, Value as System.Collections.IEnumerable, true);
        return list;
      } else {
        return Value;
      }
    }

  }
}
