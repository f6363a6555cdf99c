namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="NewArrayExpression" />
  /// </summary>
  [DataContract]
  public class NewArrayExpressionBlock : ExpressionBlock {
    internal NewArrayExpressionBlock(SerializedExpression context, NewArrayExpression nae,
        List<ExpressionBlock> exprBlocks)
      : base(context, nae) {

      ExpressionBlocks = exprBlocks;
      // Any child that was translated makes the whole array translated, because each element needs
      // the translated form of its block.
      if (WasTranslated || ExpressionBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(() => NewArray(ExpressionBlocks.Select(b => b.TranslatedExpression)));
      }
    }

    /// <summary>
    /// Return a <see cref="NewArrayExpression" /> whose expressions are derived from the associated <see cref="ExpressionBlocks" /> and have a type
    /// as specified by <see cref="ExpressionBlock.Type" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // Context must be pushed to every element first, because the Select below runs lazily inside
      // NewArrayInit.
      ExpressionBlocks.ForEach(b => b.Context = Context);
      var expressions = ExpressionBlocks.Select(b => b.ToExpression());
      // An empty ExpressionBlocks list gives an empty array of the element type.
      return GetExpression(() => NewArray(expressions));
    }

    // An array created by its length (new T[n]) is rebuilt as such, not as an initialized array.
    private Expression NewArray(IEnumerable<Expression> expressions) {
      return NodeType == ExpressionType.NewArrayBounds
        ? Expression.NewArrayBounds(Type.GetElementType(), expressions)
        : Expression.NewArrayInit(Type.GetElementType(), expressions);
    }

    /// <summary>
    /// <see cref="ExpressionBlock" /> for each array expression.
    /// </summary>
    [DataMember]
    public List<ExpressionBlock> ExpressionBlocks { get; protected set; }


    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as NewArrayExpressionBlock;
      if (block == null) { return false; }

      // Element order matters; SequenceEqual compares position by position.
      if (!ExpressionBlocks.SequenceEqual(block.ExpressionBlocks)) { return false; }

      return base.Equals(obj);
    }

    /// <summary>
    /// Returns a <see cref="int" /> containing the hash value of this instance.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
