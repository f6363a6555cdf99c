/*
 * Serializable form of a MemberListBinding, which fills a collection member through a list of
 * Add-call initializer blocks. The constructor builds a translated ListBind when the member or any
 * initializer was translated. ToBinding first hands the initializers this block's Context, then
 * rebuilds the binding from them. Both paths go through GetBinding.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  public class MemberListBindingBlock : MemberBindingBlock
  {

    #region ctor

    internal MemberListBindingBlock(SerializedExpression context, MemberListBinding mlb, List<InitializerBlock> initializerBlocks)
      : base(context, mlb)
    {
      InitializerBlocks = initializerBlocks;
      if (WasTranslated || InitializerBlocks.Any(b => b.WasTranslated))
      {
        TranslatedBinding = GetBinding(()
          => Expression.ListBind(Member, InitializerBlocks.Select(b => b.TranslatedInitializer)));
      }
    }

    #endregion

    public override MemberBinding ToBinding()
    {

      InitializerBlocks.ForEach(b => b.Context = this.Context);
      // The sequence is deferred: ToInitializer runs only if GetBinding invokes its builder, so on
      // a cache hit no initializer is rebuilt.
      var initializers = InitializerBlocks.Select(i => i.ToInitializer());

      return GetBinding(() => Expression.ListBind(Member, initializers));
    }

    #region Serialized members

    [DataMember]
    public List<InitializerBlock> InitializerBlocks { get; protected set; }

    #endregion

    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      var that = obj as MemberListBindingBlock;
      if (that == null)
      {
        return false;
      }
      // Initializers are compared in order before base.Equals checks member and binding kind.
      if (!this.InitializerBlocks.SequenceEqual(that.InitializerBlocks))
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

  } // Class MemberListBindingBlock

}
