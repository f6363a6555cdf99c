/*
 * Serializable form of a ListInitExpression: a constructor-call block plus an ordered list of
 * InitializerBlock items, each an Add call. The constructor prebuilds TranslatedExpression when
 * this block, the constructor block or any initializer was translated. That prebuilt expression
 * reuses each initializer's TranslatedInitializer. ToExpression propagates Context to all children
 * and rebuilds the list initializer through GetExpression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.Linq
{
  [DataContract]
  public class ListInitExpressionBlock : ExpressionBlock
  {
    internal ListInitExpressionBlock(SerializedExpression context,
                                     ListInitExpression lie,
                                     ExpressionBlock newExpressionBlock,
                                     List<InitializerBlock> initializerBlocks)
      : base(context, lie)
    {
      NewExpressionBlock = newExpressionBlock;
      InitializerBlocks = initializerBlocks;
      if (WasTranslated
          || NewExpressionBlock.WasTranslated
          || InitializerBlocks.Any(b => b.WasTranslated))
      {
        // Expression.ListInit accepts only a NewExpression, so the constructor block's result is
        // cast; any other expression kind throws InvalidCastException here.
        TranslatedExpression = GetExpression(() =>
          Expression.ListInit(
            (NewExpression)NewExpressionBlock.TranslatedExpression,
            InitializerBlocks.Select(b => b.TranslatedInitializer)
          )
        );
      }
    }

    public override Expression ToExpression()
    {

      InitializerBlocks.ForEach(b => b.Context = Context);
      NewExpressionBlock.Context = Context;
      // Select is deferred, so ToInitializer runs only when ListInit enumerates the sequence
      // inside the GetExpression builder, after Context has been set above.
      var initializers = InitializerBlocks.Select(i => i.ToInitializer());

      return GetExpression(() =>
        Expression.ListInit(
          (NewExpression)NewExpressionBlock.ToExpression(),
          initializers
        )
      );
    }

    #region Serialized members

    [DataMember]
    public List<InitializerBlock> InitializerBlocks { get; protected set; }

    [DataMember]
    public ExpressionBlock NewExpressionBlock { get; protected set; }

    #endregion

    #region Equals & GetHashCode

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this))
      {
        return true;
      }
      if (obj as ListInitExpressionBlock == null)
      {
        return false;
      }
      var that = (ListInitExpressionBlock)obj;
      if (!object.Equals(this.NewExpressionBlock, that.NewExpressionBlock))
      {
        return false;
      }
      // SequenceEqual compares item by item, so the same Add calls in a different order make the
      // blocks unequal.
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

  } // Class ListInitExpressionBlock

}
