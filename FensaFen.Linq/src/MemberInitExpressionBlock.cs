namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="MemberInitExpression" />
  /// </summary>
  [DataContract]
  public class MemberInitExpressionBlock : ExpressionBlock {
    internal MemberInitExpressionBlock(SerializedExpression context, MemberInitExpression mie, 
        ExpressionBlock newExpressionBlock, List<MemberBindingBlock> bindingBlocks) 
      : base(context, mie) {
      
      NewExpressionBlock = newExpressionBlock;
      BindingBlocks = bindingBlocks;

      // The new-expression block must yield a NewExpression when translated, or the cast below
      // throws.
      if (WasTranslated || NewExpressionBlock.WasTranslated || BindingBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(() 
          => Expression.MemberInit(
            (NewExpression)NewExpressionBlock.TranslatedExpression, 
            BindingBlocks.Select(b => b.TranslatedBinding)));
      }
    }

    /// <summary>
    /// Return a <see cref="MemberInitExpression" /> whose <see cref="MemberInitExpression.NewExpression" /> was derived from the <see cref="NewExpressionBlock" /> and
    /// whose <see cref="MemberInitExpression.Bindings" /> were derived from the <see cref="BindingBlocks" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // Bindings and the new-expression block both get Context before either is rebuilt.
      BindingBlocks.ForEach(b => b.Context = Context);
      NewExpressionBlock.Context = Context;
      // Bindings are made lazily while MemberInit enumerates them, which comes after Context is
      // set.
      var bindings = BindingBlocks.Select(b => b.ToBinding());
      return GetExpression(()
        => Expression.MemberInit(
          (NewExpression)NewExpressionBlock.ToExpression(),
          bindings));
    }

    /// <summary>
    /// The bindings for the initializer.
    /// </summary>
    [DataMember]
    public List<MemberBindingBlock> BindingBlocks { get; protected set; }
    /// <summary>
    /// The new expression that is initialized.
    /// </summary>
    [DataMember]
    public ExpressionBlock NewExpressionBlock { get; protected set; }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as MemberInitExpressionBlock;
      if (block == null) { return false; }

      if (!Equals(NewExpressionBlock, block.NewExpressionBlock)) { return false; }
      // Binding order counts for equality, though it may not change the meaning of the
      // initializer.
      if (!BindingBlocks.SequenceEqual(block.BindingBlocks)) { return false; }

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
