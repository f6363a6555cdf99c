/*
 * Abstract base for the serializable member-binding blocks named in the KnownType attributes,
 * which hold the pieces of member-init and member-binding expressions. The constructor stores the
 * binding as both original and translated, copies BindingType and maps the member through
 * TranslateMember. Subclasses replace TranslatedBinding and implement ToBinding, and both paths go
 * through GetBinding. Member travels through serialization inside MemberInfoWrapper.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  [KnownType(typeof(MemberAssignmentBindingBlock))]
  [KnownType(typeof(MemberListBindingBlock))]
  [KnownType(typeof(MemberMemberBindingBlock))]
  // Not an ExpressionBlock, but is tied to that world
  public abstract class MemberBindingBlock : AbstractBlock
  {

    public abstract MemberBinding ToBinding();

    public MemberBindingBlock(SerializedExpression context, MemberBinding b)
      : base(context, b)
    {
      OriginalBinding = b;
      TranslatedBinding = b;
      BindingType = b.BindingType;
      Member = TranslateMember(b.Member);
    }

    #region Serialized Members

    [DataMember]
    public MemberBindingType BindingType { get; protected set; }

    #endregion

    #region Lazy

    public MemberInfo Member { get; protected set; }
    /// <summary>
    /// Used by serialization process
    /// </summary>
    [DataMember]
    public IMemberInfoWrapper MemberInfoWrapper
    {
      // Member has no DataMember of its own; the serializer writes this wrapper, and reading it
      // restores Member.
      get { return WrapperInfoFns.CreateMemberInfoWrapper(Member); }
      set { Member = value.MemberInfo; }
    }

#endregion

    public override bool WasTranslated
    {
      // Becomes true once a subclass stores a new TranslatedBinding, even when base.WasTranslated
      // is false.
      get { return base.WasTranslated || !ReferenceEquals(TranslatedBinding, OriginalBinding); }
    }

    public MemberBinding OriginalBinding { get; private set; }
    public MemberBinding TranslatedBinding { get; protected set; }

    protected MemberBinding GetBinding(Func<MemberBinding> buildBinding)
    {
      // A cached item that is not a MemberBinding counts as a miss, because as yields null. In
      // that case the builder runs and its result replaces the cached item.
      var binding = GetCachedItem() as MemberBinding;
      if (binding != null)
      {
        return binding;
      } // else

      binding = buildBinding();
      SetCachedItem(binding);
      return binding;
    }


    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      var that = obj as MemberBindingBlock;
      if (that == null)
      {
        return false;
      }
      // Only binding kind and member are compared; the subclasses add the comparison of their
      // child blocks.
      if (this.BindingType != that.BindingType)
      {
        return false;
      }
      if (!this.Member.Equals(that.Member))
      {
        return false;
      }
      return true;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
    #endregion


  } // Class MemberBindingBlock

}
