namespace FensaFen.Linq {
  using System.Linq.Expressions;
  using System.Runtime;
  using System.Runtime.Serialization;
  
  /// <summary>
  /// Block represent a <see cref="ConstantExpression" />
  /// </summary>
  [DataContract]
  public class ConstantExpressionBlock : ExpressionBlock {
    /// <summary>
    /// No TranslatedExpression is set here, so a constant keeps whatever the base constructor gave
    /// it.
    /// </summary>
    internal ConstantExpressionBlock(SerializedExpression context, ConstantExpression ce)
      : base(context,ce) {
      Value = ce.Value;
    }

      
    /// <summary>
    /// Return a <see cref="ConstantExpression" /> whose <see cref="ConstantExpression.Value" /> is <see cref="Value" /> and <see cref="Expression.Type" /> is <see cref="ExpressionBlock.Type" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // Type is passed along with Value so a null or boxed value keeps the declared type, for
      // example a null constant of a nullable int.
      return GetExpression(() => Expression.Constant(Value, Type));
    }

    /// <summary>
    /// The Value of <c>ConstantExpression</c>.
    /// </summary>
    [DataMember]
    public object Value { get; protected set; }
    
    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as ConstantExpressionBlock;
      if (block == null) { return false; }

      // Value is compared with object.Equals, so reference-type values match only if their own
      // Equals says so.
      if (!Equals(Value, block.Value)) { return false; }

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
