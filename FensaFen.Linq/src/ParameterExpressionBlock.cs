namespace FensaFen.Linq {
  using System.Linq.Expressions;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="ParameterExpression" />
  /// </summary>
  [DataContract]
  public class ParameterExpressionBlock : ExpressionBlock {
    /// <summary>
    /// Parameters have no children, so only this node's own translation decides whether a
    /// translated form is kept.
    /// </summary>
    internal ParameterExpressionBlock(SerializedExpression context, ParameterExpression pe)
      : base(context, pe) {
      Name = pe.Name;
      if (WasTranslated) {
        TranslatedExpression = GetExpression(() 
          => Expression.Parameter(Type, Name));
      }
    }

    /// <summary>
    /// Return a <see cref="ParameterExpression" /> as specified by the <see cref="Name" /> and <see cref="ExpressionBlock.Type" /> properties.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // Each call makes a new ParameterExpression; unless GetExpression reuses instances, a lambda
      // body and its parameter list get distinct parameter objects with the same name and type.
      return GetExpression(() => Expression.Parameter(Type, Name));
    }

    /// <summary>
    /// The <see cref="ParameterExpression" /> <see cref="string" /> name.
    /// </summary>
    [DataMember]
    public string Name { get; protected set; }

     /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as ParameterExpressionBlock;
      if (block == null) { return false; }

      // string.Compare is culture-sensitive and case-sensitive; two null names compare equal.
      if (string.Compare(Name, block.Name) != 0) { return false; }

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
