/*
 * Two serializable blocks that back tuple-shaped results. TupleDataBlock is an IList of child
 * blocks, and its Resolve returns an object[] with one resolved value per child in list order.
 * TuplesDataBlock is an IList of TupleDataBlocks that resolves to an object[] of those arrays.
 * Every list member forwards straight to the public Blocks list, so editing the block and editing
 * Blocks have the same effect. GetDataBlocks on both flattens the nested blocks of every child.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  internal class TupleDataBlock : BaseDataBlock, IList<IDataBlock> {
    [DataMember]
    public List<IDataBlock> Blocks;

    /// <summary>
    /// Starts empty; children are appended through the IList members, which all act on Blocks.
    /// </summary>
    public TupleDataBlock() {
      Blocks = new List<IDataBlock>();
    }

    public override object Resolve(EntityQueryResult helper) {
      // There are no types in a tuple so must put results in a temp array.
      var results = new List<Object>();
      object block;
      // Enumerating this walks Blocks, so the array gets one slot per child even when a child
      // resolves to null.
      foreach (IDataBlock dataBlock in this) {
        block = dataBlock.Resolve(helper);
        results.Add(block);
      }
      return results.ToArray();
    }

    /// <summary>
    /// Returns what each child's GetDataBlocks returns, concatenated in order, rather than the
    /// children themselves.
    /// </summary>
    public override IEnumerable<IDataBlock> GetDataBlocks() {
      return Blocks.SelectMany(b => b.GetDataBlocks());
    }

    #region IList Interface Members
    public int IndexOf(IDataBlock item) {
      return Blocks.IndexOf(item);
    }

    public void Insert(int index, IDataBlock item) {
      Blocks.Insert(index, item);
    }

    public void RemoveAt(int index) {
      Blocks.RemoveAt(index);
    }

    public IDataBlock this[int index] {
      get { return Blocks[index]; }
      set { Blocks[index] = value; }
    }

    public void Add(IDataBlock item) {
      Blocks.Add(item);
    }

    public void Clear() {
      Blocks.Clear();
    }

    public bool Contains(IDataBlock item) {
      return Blocks.Contains(item);
    }

    public void CopyTo(IDataBlock[] array, int arrayIndex) {
      Blocks.CopyTo(array, arrayIndex);
    }

    public int Count {
      get {  return Blocks.Count;  }
    }

    public bool IsReadOnly {
      // Blocks is a List<T>, which is writable, so this reports false through its IList view.
      get { return ((IList)Blocks).IsReadOnly; }
    }

    public bool Remove(IDataBlock item) {
      return Blocks.Remove(item);
    }

    public IEnumerator<IDataBlock> GetEnumerator() {
      return Blocks.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return Blocks.GetEnumerator();
    }

    #endregion
  }

  /// <summary>
  /// Rows of tuples: Resolve yields an object[] whose items are each row's object[], so two rows of
  /// three blocks give a two-element array of three-element arrays.
  /// </summary>
  [DataContract]
  internal class TuplesDataBlock : BaseDataBlock, IList<TupleDataBlock> {
    [DataMember]
    public List<TupleDataBlock> Blocks;

    /// <summary>
    /// Starts empty so Add and the indexer can be used at once.
    /// </summary>
    public TuplesDataBlock() {
      Blocks = new List<TupleDataBlock>();
    }


    public override object Resolve(EntityQueryResult helper) {
      var results = new List<Object>();
      object block;
      foreach (TupleDataBlock dataBlock in this) {
        block = dataBlock.Resolve(helper);
        results.Add(block);
      }
      return results.ToArray();
    }

    public override IEnumerable<IDataBlock> GetDataBlocks() {
      return Blocks.SelectMany(b => b.GetDataBlocks());
    }

    #region IList Interface Members
    public int IndexOf(TupleDataBlock item) {
      return Blocks.IndexOf(item);
    }

    public void Insert(int index, TupleDataBlock item) {
      Blocks.Insert(index, item);
    }

    public void RemoveAt(int index) {
      Blocks.RemoveAt(index);
    }

    public TupleDataBlock this[int index] {
      get { return Blocks[index]; }
      set { Blocks[index] = value; }
    }

    public void Add(TupleDataBlock item) {
      Blocks.Add(item);
    }

    public void Clear() {
      Blocks.Clear();
    }

    public bool Contains(TupleDataBlock item) {
      return Blocks.Contains(item);
    }

    public void CopyTo(TupleDataBlock[] array, int arrayIndex) {
      Blocks.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return Blocks.Count; }
    }

    public bool IsReadOnly {
      // Reports false because Blocks is a writable List<T>.
      get { return ((IList)Blocks).IsReadOnly; }
    }

    public bool Remove(TupleDataBlock item) {
      return Blocks.Remove(item);
    }

    public IEnumerator<TupleDataBlock> GetEnumerator() {
      return Blocks.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return Blocks.GetEnumerator();
    }

    #endregion
  }
}
