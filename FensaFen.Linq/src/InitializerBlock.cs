/*
 * Serializable form of an ElementInit, a collection Add call plus its argument blocks, used by
 * list initializers and list bindings. The constructor records the incoming initializer as both
 * original and translated and maps its Add method through TranslateMethod. If the method or any
 * argument changed, it builds a new translated ElementInit. ToInitializer passes down Context,
 * then rebuilds the ElementInit from AddMethod and the arguments' ToExpression results. AddMethod
 * is not a data member, so the private wrapper property carries it through serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{

  [DataContract]
  [KnownType(typeof(MemberBindingBlock))]
  // Not an ExpressionBlock, but is tied to that world
  public class InitializerBlock : AbstractBlock
  {
    internal InitializerBlock(SerializedExpression context, ElementInit initializer,
                              List<ExpressionBlock> argumentBlocks)
      : base(context, initializer)
    {
      Context = context;
      OriginalInitializer = initializer;
      TranslatedInitializer = initializer;
      AddMethod = TranslateMethod(initializer.AddMethod);
      ArgumentBlocks = argumentBlocks;
      // Here both initializer properties still hold the same reference, so WasTranslated reflects
      // only base.WasTranslated. Once a new ElementInit is stored, the reference check makes
      // WasTranslated true from then on.
      if (WasTranslated || ArgumentBlocks.Any(b => b.WasTranslated))
      {
        TranslatedInitializer =
          Expression.ElementInit(
            AddMethod, ArgumentBlocks.Select(b => b.TranslatedExpression)
          );
      }
    }

    /// <summary>
    /// Reconstitute this Block back into an ElementInit
    /// </summary>
    public ElementInit ToInitializer()
    {
      // Context must reach every argument before Select runs ToExpression on it.
      ArgumentBlocks.ForEach(b => b.Context = this.Context);
      var args = ArgumentBlocks.Select(b => b.ToExpression());
      return Expression.ElementInit(AddMethod, args);
    }

    #region Serialized members

    [DataMember]
    protected internal List<ExpressionBlock> ArgumentBlocks { get; protected set; }

    #endregion

    #region Lazy

    public MethodInfo AddMethod { get; set; }

    ///<summary>
    /// Used by serialization process
    ///</summary>
    [DataMember]
    private IMethodInfoWrapper AddMethodInfoWrapper
    {
      // Serialization writes the wrapper made from AddMethod, and reading it assigns the wrapper's
      // MethodInfo back to AddMethod.
      get { return WrapperInfoFns.CreateMethodInfoWrapper(AddMethod); }
      set { AddMethod = value.MethodInfo; }
    }
    #endregion

    public override bool WasTranslated
    {
      get { return base.WasTranslated || !ReferenceEquals(OriginalInitializer, TranslatedInitializer); }
    }

    public ElementInit OriginalInitializer { get; private set; }
    public ElementInit TranslatedInitializer { get; protected set; }

    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      var that = obj as InitializerBlock;
      if (that == null)
      {
        return false;
      }
      if (!object.Equals(this.AddMethod, that.AddMethod))
      {
        return false;
      }
      // Arguments must match pairwise and in the same order; base.Equals is not consulted here.
      if (!this.ArgumentBlocks.SequenceEqual(that.ArgumentBlocks))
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
  } // Class InitializerBlock

}
