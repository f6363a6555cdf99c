/*
 * Holds a serializable form of a conditional (ternary) expression as three child blocks: test,
 * true branch and false branch. It rebuilds a ConditionalExpression from them. When any child
 * reports WasTranslated, the constructor precomputes TranslatedExpression from the children's
 * translated expressions. ToExpression pushes this block's Context down to the children and
 * rebuilds through GetExpression. Equality combines the base comparison with a per-child
 * comparison.
 */
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  public class ConditionalExpressionBlock : ExpressionBlock
  {

    #region ctor

    internal ConditionalExpressionBlock(SerializedExpression context, ConditionalExpression ce,
                                     ExpressionBlock testBlock,
                                     ExpressionBlock ifTrueBlock, ExpressionBlock ifFalseBlock)
                                     : base(context, ce)
    {
      TestBlock = testBlock;
      IfTrueBlock = ifTrueBlock;
      IfFalseBlock = ifFalseBlock;
      if (TestBlock.WasTranslated ||
          IfTrueBlock.WasTranslated || IfFalseBlock.WasTranslated)
      {
        // The condition is rebuilt only when at least one child changed; otherwise this
        // constructor leaves TranslatedExpression untouched.
        TranslatedExpression = GetExpression(() =>
            Expression.Condition(TestBlock.TranslatedExpression,
                                 IfTrueBlock.TranslatedExpression, IfFalseBlock.TranslatedExpression)
            );
      }
    }

    #endregion

    public override Expression ToExpression()
    {

      // Each child needs this block's Context before it rebuilds. After deserialization only the
      // root block receives Context, so each level hands it down in turn.
      TestBlock.Context = Context;
      IfTrueBlock.Context = Context;
      IfFalseBlock.Context = Context;

      return GetExpression(() =>
         Expression.Condition(TestBlock.ToExpression(),
                                 IfTrueBlock.ToExpression(), IfFalseBlock.ToExpression())
       );

    }
    #region Serialized members

    [DataMember]
    public ExpressionBlock TestBlock { get; protected set; }

    [DataMember]
    public ExpressionBlock IfTrueBlock { get; protected set; }

    [DataMember]
    public ExpressionBlock IfFalseBlock { get; protected set; }

    #endregion

    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      if (!base.Equals(obj))
      {
        return false;
      }

      ConditionalExpressionBlock that = obj as ConditionalExpressionBlock;
      if (that == null)
      {
        return false;
      }
      // object.Equals treats two null children as equal and otherwise defers to each child block's
      // Equals.
      if (!object.Equals(this.TestBlock, that.TestBlock))
      {
        return false;
      }
      if (!object.Equals(this.IfTrueBlock, that.IfTrueBlock))
      {
        return false;
      }
      if (!object.Equals(this.IfFalseBlock, that.IfFalseBlock))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Uses only the base hash, so blocks that differ only in their children can share a hash code
    /// while Equals still tells them apart.
    /// </summary>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    #endregion

  } // Class ConditionalExpressionBlock

}
