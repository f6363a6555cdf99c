namespace FensaFen.Linq {
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="UnaryExpression" />
  /// </summary>
  [DataContract]
  public class UnaryExpressionBlock : ExpressionBlock {

    /// <summary>
    /// The operand block is built before this one, so its WasTranslated and TranslatedExpression
    /// are already set when this constructor reads them.
    /// </summary>
    internal UnaryExpressionBlock(SerializedExpression context, UnaryExpression ue,
        ExpressionBlock operand)
      : base(context, ue) {

      Method = TranslateMethod(ue.Method);
      OperandBlock = operand;

      // A translated form is kept when this node or its operand was mapped; otherwise
      // TranslatedExpression stays as the base class left it.
      if (WasTranslated || OperandBlock.WasTranslated) {
        TranslatedExpression = GetExpression(()
          => Expression.MakeUnary(NodeType,
              OperandBlock.TranslatedExpression,
              Type, Method));
      }
    }

    /// <summary>
    /// Return a <see cref="UnaryExpression" /> whose Operand and Method are derived from their associated expression blocks.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {

      // Children share the parent's Context, which is set before the operand is rebuilt so it
      // resolves against the same context.
      OperandBlock.Context = Context;

      return GetExpression(()
          => Expression.MakeUnary(
            NodeType,
            OperandBlock.ToExpression(),
            Type, Method));
    }

    /// <summary>
    /// The <c>UnaryExpression</c> Method.
    /// </summary>
    public MethodInfo Method { get; protected set;  }

    /// <summary>
    /// Serializable <see cref="IMethodInfoWrapper" /> for the <see cref="Method" />
    /// </summary>
    [DataMember]
    public IMethodInfoWrapper MethodInfoWrapper {
      // The wrapper is made fresh on each get from Method, so serialization carries only the
      // wrapper and Method is restored through the setter.
      get { return WrapperInfoFns.CreateMethodInfoWrapper(Method); }
      set { Method = value.MethodInfo; }
    }

    /// <summary>
    /// The Unary Operand.
    /// </summary>
    [DataMember]
    public ExpressionBlock OperandBlock { get; protected set; }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as UnaryExpressionBlock;
      if (block == null) { return false; }

      // Method is compared with object.Equals, so two blocks whose Method is null still match
      // here.
      if (!Equals(Method, block.Method)) { return false; }
      if (!Equals(OperandBlock, block.OperandBlock)) { return false; }

      return base.Equals(obj);
    }

    /// <summary>
    /// Returns a <see cref="int" /> containing the hash value of this instance.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      // Only base state goes into the hash, so blocks that are equal by Method and operand also
      // hash alike.
      return base.GetHashCode();
    }
  }
}
