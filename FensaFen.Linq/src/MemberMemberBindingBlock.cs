/*
 * Serializable form of a MemberMemberBinding, which sets members of a nested member through a list
 * of child binding blocks that may themselves be nested. When anything was translated, the
 * constructor builds a translated MemberBind from the children's TranslatedBinding. ToBinding
 * passes down Context and then recurses into each child's ToBinding, so a deep chain is rebuilt
 * level by level.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  public class MemberMemberBindingBlock : MemberBindingBlock
  {

    #region ctor

    internal MemberMemberBindingBlock(SerializedExpression context, MemberMemberBinding mmb, List<MemberBindingBlock> bindingBlocks)
      : base(context, mmb)
    {
      BindingBlocks = bindingBlocks;
      if (WasTranslated || BindingBlocks.Any(b => b.WasTranslated))
      {
        TranslatedBinding = GetBinding(()
          => Expression.MemberBind(Member, BindingBlocks.Select(b => b.TranslatedBinding)));
      }
    }

    #endregion

    public override MemberBinding ToBinding()
    {

      BindingBlocks.ForEach(b => b.Context = Context);
      // As with the other binding lists, the children call ToBinding only when GetBinding's
      // builder enumerates this sequence.
      var bindings = BindingBlocks.Select(b => b.ToBinding());
      return GetBinding(() => Expression.MemberBind(Member, bindings));
    }

    #region Serialized members

    [DataMember]
    public List<MemberBindingBlock> BindingBlocks { get; protected set; }

    #endregion

    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      var that = obj as MemberMemberBindingBlock;
      if (that == null)
      {
        return false;
      }
      if (this.Member != that.Member)
      {
        return false;
      }
      // Child bindings must match pairwise and in order; base.Equals then also checks binding kind
      // and member.
      if (!this.BindingBlocks.SequenceEqual(that.BindingBlocks))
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

  } // Class MemberMemberBindingBlock

}
