using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

#if SILVERLIGHT
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
#endif

namespace FensaFen.Linq {
  #region SerializedExpression class

  /// <summary>
  /// Contains serialized <seealso cref="System.Linq.Expressions" /> data. 
  /// </summary>
  [DataContract]
  public class SerializedExpression {
    private Dictionary<AbstractBlock, object> _blockMap;

    #region ctors

    internal SerializedExpression() { }
    #endregion

    #region static methods

    /// <summary>
    /// Static method translating a <see cref="System.Linq.Expressions.Expression" /> into a SerializedExpression.
    /// </summary>
    /// <param name="e">An <see cref="System.Linq.Expressions.Expression" />.</param>
    /// <returns>A SerializedExpression.</returns>
    public static SerializedExpression ToSerializedExpression(Expression e) {
      var sb = new SerializedExpression();
      var esv = new SerializingExpressionVisitor(sb);
      esv.Visit(e);
      var eb = esv.PopExpression();
      sb.ExpressionBlock = eb;
      return sb;
    }
    #endregion

    #region instance methods

    /// <summary>
    /// Converts this instance back into a <see cref="System.Linq.Expressions.Expression" />.
    /// </summary>
    /// <returns>An <see cref="System.Linq.Expressions.Expression" />.</returns>
    public Expression ToExpression() {
      var expr = ExpressionBlock.ToExpression();
      return expr;
    }

    public Dictionary<AbstractBlock, object> BlockMap {
      get {
        if (_blockMap == null) {
          _blockMap = new Dictionary<AbstractBlock, object>();
        }
        return _blockMap;
      }
    }

    public void AddDynamicTypeInfo(FensaFen.Core.DynamicTypeInfo info) {
      if (DynamicTypeInfoList == null) {
        DynamicTypeInfoList = new DynamicTypeInfoLinkedList();
      }
      DynamicTypeInfoList.Add(info);
    }
    #endregion

    #region public properties

    [DataMember(Order = 1)]
    public DynamicTypeInfoLinkedList DynamicTypeInfoList { get; set; }

    [DataMember(Order = 2)]
    public ExpressionBlock ExpressionBlock { get; private set; }

    [DataMember(Order = 3)]
    public string OnDeserialize { get { return string.Empty; } set { this.ExpressionBlock.Context = this; } }

    #endregion

    #region DynamicTypeInfoLinkedList class

    [DataContract]
    public class DynamicTypeInfoLinkedList
    {
      private FensaFen.Core.DynamicTypeInfo _head;
      private List<FensaFen.Core.DynamicTypeInfo> _innerList = new List<FensaFen.Core.DynamicTypeInfo>();

      #region ctors
      public DynamicTypeInfoLinkedList() {  }
      private DynamicTypeInfoLinkedList(IEnumerable<FensaFen.Core.DynamicTypeInfo> infos) {
        PopulateLinkedList(infos);
      }
      #endregion

      public void Add(FensaFen.Core.DynamicTypeInfo info) {
        if (!_innerList.Contains(info)) {
          _innerList.Add(info);
        }
      }

      private void PopulateLinkedList(IEnumerable<FensaFen.Core.DynamicTypeInfo> infos) {
        if (infos == null || infos.Count() == 0) return;
        this.Head = infos.First();
        this.Tail = new DynamicTypeInfoLinkedList(infos.Skip(1));
      }

      #region public properties

      [DataMember(Order = 1)]
      public string OnSerialize {
        get {
          PopulateLinkedList(this._innerList);
          return null;
        }
        set { }
      }

      [DataMember(Order = 2)]
      public FensaFen.Core.DynamicTypeInfo Head {
        get {
          return _head;
        }
        set {
          _head = value;
          if (_head != null && _head.OriginalType == null) {
            var info = FensaFen.Core.DynamicTypeInfo.GetTypeInfoByDynamicTypeName(_head.DynamicTypeName);
            if (info != null) {
              _head = info;
            } else {
              var x = _head.DynamicType;
            }
          }
        }
      }

      [DataMember(Order = 3)]
      public DynamicTypeInfoLinkedList Tail { get; set; }

      #endregion
    }

    #endregion


  }
  #endregion


}
