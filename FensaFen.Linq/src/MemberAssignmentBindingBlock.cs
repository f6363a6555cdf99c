/*
 * Serializable form of a MemberAssignment, which binds one member to the value of a child
 * expression block, as in an object initializer's Member = value. When the member or the value was
 * translated, the constructor replaces TranslatedBinding through GetBinding. ToBinding rebuilds
 * the binding from Member and the child's ToExpression result.
 */
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  public class MemberAssignmentBindingBlock : MemberBindingBlock
  {

    #region ctor

    internal MemberAssignmentBindingBlock(SerializedExpression context, MemberAssignment ma,
                                    ExpressionBlock expressionBlock)
      : base(context, ma)
    {

      ExpressionBlock = expressionBlock;
      if (WasTranslated || ExpressionBlock.WasTranslated)
      {
        // GetBinding stores the built binding through SetCachedItem, and it returns whatever
        // MemberBinding GetCachedItem yields before running any builder.
        TranslatedBinding = GetBinding(()
          => Expression.Bind(Member, ExpressionBlock.TranslatedExpression));
      }
    }

    #endregion

    public override MemberBinding ToBinding()
    {

      // The value block gets this binding's Context before rebuilding, since only the root
      // receives Context directly after deserialization.
      ExpressionBlock.Context = this.Context;
      return GetBinding(()
        => Expression.Bind(Member, ExpressionBlock.ToExpression()));
    }

    #region Serialized members

    [DataMember]
    public ExpressionBlock ExpressionBlock { get; protected set; }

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
      // Rejects other MemberBindingBlock subclasses even when their member and binding kind match,
      // then requires the assigned value blocks to be equal.
      var that = obj as MemberAssignmentBindingBlock;
      if (that == null)
      {
        return false;
      }
      if (!this.Member.Equals(that.Member))
      {
        return false;
      }
      if (!object.Equals(this.ExpressionBlock, that.ExpressionBlock))
      {
        return false;
      }
      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion

  } // Class MemberAssignmentBindingBlock

}
