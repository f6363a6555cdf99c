namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Runtime;
  using System.Runtime.Serialization;
  using FensaFen.Core;

  /// <summary>
  /// Block represent a <see cref="LambdaExpression" />
  /// </summary>
  [DataContract]
  public class LambdaExpressionBlock : ExpressionBlock {
    internal LambdaExpressionBlock(SerializedExpression context, LambdaExpression le,
        ExpressionBlock bodyBlock, List<ExpressionBlock> parameterBlocks)
      : base(context, le) {
      BodyBlock = bodyBlock;
      ParameterBlocks = parameterBlocks;

      // The lambda's own WasTranslated is checked together with its body and parameters.
      if (WasTranslated || BodyBlock.WasTranslated || ParameterBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(()
          => Expression.Lambda(Type, BodyBlock.TranslatedExpression,
            ParameterBlocks.Select(b => b.TranslatedExpression).Cast<ParameterExpression>().ToArray()));
      }
    }

    /// <summary>
    /// Return a <see cref="LambdaExpression" /> whose <see cref="LambdaExpression.Body" /> and arguments are derived from the <see cref="BodyBlock" /> and <see cref="ParameterBlocks" /> 
    /// and whose <see cref="Expression.Type" /> is <see cref="ExpressionBlock.Type" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // The body and parameters get Context before either is rebuilt.
      BodyBlock.Context = Context;
      ParameterBlocks.ForEach(b => b.Context = Context);
      // The cast throws if a parameter block rebuilds to anything but a ParameterExpression.
      var expressions = ParameterBlocks.Select(b => (ParameterExpression)b.ToExpression());
      return GetExpression(() => Expression.Lambda(Type, BodyBlock.ToExpression(), expressions));
    }

    /// <summary>
    /// The body of the <see cref="LambdaExpression" /> as a <see cref="ExpressionBlock" />.
    /// </summary>
    [DataMember]
    public ExpressionBlock BodyBlock { get; protected set; }
    
    /// <summary>
    /// The arguments of the <see cref="LambdaExpression" /> as a list of <see cref="ExpressionBlock" />.
    /// </summary>
    [DataMember]
    public List<ExpressionBlock> ParameterBlocks { get; protected set; }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as LambdaExpressionBlock;
      if (block == null) { return false; }

      if (!Equals(BodyBlock, block.BodyBlock)) { return false; }
      // Parameter order is part of equality.
      if (!ParameterBlocks.SequenceEqual(block.ParameterBlocks)) { return false; }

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
