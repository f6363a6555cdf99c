/*
 * Root container for a serialized expression tree: it holds the top ExpressionBlock plus a chain
 * of DynamicTypeInfo records needed to rebuild the tree on the receiving side.
 * ToSerializedExpression runs a SerializingExpressionVisitor over an expression and keeps the
 * block it pops as the root, and ToExpression asks that root block to rebuild. The data member
 * Order values fix the sequence: type info first, then the block graph, then OnDeserialize. The
 * setter of OnDeserialize gives the root block this instance as its Context. BlockMap is a
 * per-instance dictionary created on first access and is not a data member.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Linq
{
  /// <summary>
  /// A wrapper around an <see cref="ExpressionBlock"/> graph containing
  /// additional information to support creating an
  /// equivalent <see cref="Expression"/> graph on a server.
  /// </summary>
  [DataContract]
  public class SerializedExpression
  {
    /// <summary>
    /// Internal only.
    /// </summary>
    internal SerializedExpression()
    {
    }

    /// <summary>
    /// Internal only - used by ExpressionBlock subclasses
    /// </summary>
    public Dictionary<AbstractBlock, object> BlockMap
    {
      get { return _blockMap ?? (_blockMap = new Dictionary<AbstractBlock, object>()); }
    }

    public static SerializedExpression ToSerializedExpression(Expression e)
    {
      var sLmb = new SerializedExpression();
      var visitor = new SerializingExpressionVisitor(sLmb);
      visitor.Visit(e);
      var expressionBlock = visitor.PopExpression();
      sLmb.ExpressionBlock = expressionBlock;
      return sLmb;
    }

    public Expression ToExpression()
    {
      var exp = ExpressionBlock.ToExpression();
      return exp;
    }

    public void AddDynamicTypeInfo(DynamicTypeInfo info)
    {
      // The list is created on first use, so an instance that never gets dynamic type info keeps a
      // null DynamicTypeInfoList.
      if (DynamicTypeInfoList == null) DynamicTypeInfoList = new DynamicTypeInfoLinkedList();
      DynamicTypeInfoList.Add(info);
    }

    [DataMember(Order = 1)]
    public DynamicTypeInfoLinkedList DynamicTypeInfoList { get; set; }

    [DataMember(Order = 2)]
    public ExpressionBlock ExpressionBlock { get; private set; }

    [DataMember(Order = 3)]
    public string OnDeserialize
    {
      // Returning a non-null value makes this member get written, so on reading its setter runs
      // after orders 1 and 2 are filled and can act as a hook.
      get { return string.Empty; }
      set
      {
        // Runs after deserialization completes.
        ExpressionBlock.Context = this;
      }
    }

    #region DynamicTypeInfoLinkedList class

    /// <summary>
    /// Turns a flat list into a recursive Head/Tail chain at serialization time, so the serializer
    /// writes the type infos one node at a time. On reading, each Head may be swapped for an
    /// already known DynamicTypeInfo.
    /// </summary>
    [DataContract]
    public class DynamicTypeInfoLinkedList
    {
      private List<DynamicTypeInfo> _innerList = new List<DynamicTypeInfo>();
      private DynamicTypeInfo _head;

      public DynamicTypeInfoLinkedList()
      {
      }

      private DynamicTypeInfoLinkedList(IEnumerable<DynamicTypeInfo> infos)
      {
        PopulateLinkedList(infos);
      }

      public void Add(DynamicTypeInfo info)
      {
        // Duplicates, as judged by DynamicTypeInfo equality, are skipped, so each info enters the
        // chain once.
        if (!_innerList.Contains(info))
        {
          _innerList.Add(info);
        }
      }

      [DataMember(Order = 1)]
      public string OnSerialize
      {
        get
        {
          // This getter is read first because of Order 1, and it rebuilds Head and Tail from
          // _innerList just before they are written. With infos A, B, C the chain is Head A, then
          // Tail with Head B, then Tail with Head C, ending in a node whose Head and Tail are
          // null. The null it returns is what gets written, and the empty setter ignores it on
          // reading.
          PopulateLinkedList(_innerList);
          return null;
        }
        set
        {
        }
      }

      [DataMember(Order = 2)]
      public DynamicTypeInfo Head
      {
        get { return _head; }
        set
        {
          _head = value;
          // use preexisting type info from store if available
          if (_head != null && _head.OriginalType == null)
          {
            var deserInfo = DynamicTypeInfo.FindByDynamicTypeName(_head.DynamicTypeName);
            if (deserInfo != null)
            {
              _head = deserInfo;
            }
            else
            {
              // force the dynamic type to be materialized
              var dynamicType = _head.DynamicType;
            }
          }
        }
      }

      private void PopulateLinkedList(IEnumerable<DynamicTypeInfo> infos)
      {
        // An empty or null sequence leaves Head and Tail null, which ends the chain.
        if (infos == null || !infos.Any())
        {
          return;
        }

        Head = infos.First();
        Tail = new DynamicTypeInfoLinkedList(infos.Skip(1));
      }

      [DataMember(Order = 3)]
      public DynamicTypeInfoLinkedList Tail { get; set; }
    }

    #endregion

    private Dictionary<AbstractBlock, object> _blockMap;
  } // Class SerializedExpression

}
