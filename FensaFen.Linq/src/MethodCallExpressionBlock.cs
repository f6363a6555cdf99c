namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="MethodCallExpression" />
  /// </summary>
  [DataContract]
  public class MethodCallExpressionBlock : ExpressionBlock {

    internal MethodCallExpressionBlock(SerializedExpression context, MethodCallExpression mce
        , ExpressionBlock objectBlock, List<ExpressionBlock> argumentBlocks)
      : base(context, mce) {

      Method = TranslateMethod(mce.Method);
      ObjectBlock = objectBlock;
      ArgumentBlocks = argumentBlocks;

      // ObjectBlock is null for static methods, so it is checked before its WasTranslated is read.
      if (WasTranslated || 
          (ObjectBlock != null && ObjectBlock.WasTranslated) ||
          ArgumentBlocks.Any(b => b.WasTranslated)) {
        // With no object the static overload of Call is used; with one, the instance overload.
        if (ObjectBlock == null) {
          TranslatedExpression = GetExpression(()
            => Expression.Call(Method, ArgumentBlocks.Select(b => b.TranslatedExpression).ToArray()));
        } else {
          TranslatedExpression = GetExpression(()
            => Expression.Call(ObjectBlock.TranslatedExpression, Method, ArgumentBlocks.Select(b => b.TranslatedExpression)));
        }
      }
    }

    /// <summary>
    /// Return a <see cref="MethodCallExpression" /> whose <see cref="MethodInfo" /> is loaded from <see cref="Method" />,
    /// whose <see cref="MethodCallExpression.Object" /> was derived from the <see cref="ObjectBlock" />,
    /// and whose <see cref="MethodCallExpression.Arguments" /> were derived from the <see cref="ArgumentBlocks" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // ObjectBlock may be null, so Context is passed on only when it exists.
      if (ObjectBlock != null) { ObjectBlock.Context = Context; }
      ArgumentBlocks.ForEach(b => b.Context = Context);
      var objectExpr = ObjectBlock == null ? null : ObjectBlock.ToExpression();
      var argExpressions = ArgumentBlocks.Select(b => b.ToExpression());
      if (objectExpr == null) {
        // ToArray forces the argument blocks to be rebuilt here, after every block has its
        // Context.
        return GetExpression(() => Expression.Call(Method, argExpressions.ToArray()));        
      } else {
        return GetExpression(() => Expression.Call(objectExpr, Method, argExpressions));
      }
    }

    /// <summary>
    /// The <c>MethodCallExpression</c> Method.
    /// </summary>
    public MethodInfo Method { get; protected set; }
    /// <summary>
    /// Serializable <see cref="IMethodInfoWrapper" /> for the <see cref="Method" />
    /// </summary>
    [DataMember]
    public IMethodInfoWrapper MethodInfoWrapper {
      get { return WrapperInfoFns.CreateMethodInfoWrapper(Method); }
      // Deserialization restores Method through this setter, since Method is not a data member.
      set { Method = value.MethodInfo; }
    }

    /// <summary>
    /// The arguments for the <see cref="Method" />.
    /// </summary>
    [DataMember]
    public List<ExpressionBlock> ArgumentBlocks { get; protected set; }
    /// <summary>
    /// The object on which the <see cref="Method" /> is called.
    /// </summary>
    [DataMember]
    public ExpressionBlock ObjectBlock { get; protected set; }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as MethodCallExpressionBlock;
      if (block == null) { return false; }

      if (!Equals(Method, block.Method)) { return false; }
      // object.Equals makes two static calls, with both ObjectBlocks null, match on this step.
      if (!Equals(ObjectBlock, block.ObjectBlock)) { return false; }
      if (!ArgumentBlocks.SequenceEqual(block.ArgumentBlocks)) { return false; }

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
