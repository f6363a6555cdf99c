namespace FensaFen.Linq {
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Runtime;
  using System.Runtime.Serialization;

  /// <summary>
  /// Block represent a <see cref="MemberExpression" />
  /// </summary>
  [DataContract]
  public class MemberExpressionBlock : ExpressionBlock {
    internal MemberExpressionBlock(SerializedExpression context, MemberExpression me, 
        ExpressionBlock expressionBlock)
      : base(context, me) {

      // Member is mapped before the translated form is built, so the translated access uses the
      // mapped member.
      Member = TranslateMember(me.Member);
      ExpressionBlock = expressionBlock;

      // ExpressionBlock is null for static members, so it is checked before it is read.
      if (WasTranslated || (ExpressionBlock != null && ExpressionBlock.WasTranslated)) {
        TranslatedExpression = GetExpression(()
          => Expression.MakeMemberAccess(ExpressionBlock == null ? null : ExpressionBlock.TranslatedExpression, Member));
      }
    }

    /// <summary>
    /// Return a <see cref="MemberExpression" /> whose <see cref="MemberExpression.Expression" /> was derived from the <see cref="ExpressionBlock" /> and whose
    /// <see cref="MemberExpression.Member" /> was loaded from <see cref="Member" />.
    /// </summary>
    /// <returns></returns>
    public override Expression ToExpression() {
      // ExpressionBlock gets Context before it is rebuilt into the accessed instance; it is null
      // for static members.
      if (ExpressionBlock != null) { ExpressionBlock.Context = Context; }
      var instanceExpr = ExpressionBlock == null ? null : ExpressionBlock.ToExpression();
      return GetExpression(() => Expression.MakeMemberAccess(instanceExpr, Member));
    }

    /// <summary>
    /// The expression whose member is accessed.
    /// </summary>
    [DataMember]
    public ExpressionBlock ExpressionBlock { get; protected set; }
    /// <summary>
    /// Member for this access.
    /// </summary>
    public MemberInfo Member { get; protected set; }
    /// <summary>
    /// Serializable <see cref="IMemberInfoWrapper" /> for the <see cref="Member" />
    /// </summary>
    [DataMember]
    public IMemberInfoWrapper MemberInfoWrapper {
      get { return WrapperInfoFns.CreateMemberInfoWrapper(Member); }
      // Deserialization restores Member through this wrapper, since Member is not a data member.
      set { Member = value.MemberInfo; }
    }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      // Base state is compared first here, before the type check and member comparison.
      if (!base.Equals(obj)) { return false; }
      var block = obj as MemberExpressionBlock;
      if (block == null) { return false; }

      if (!Equals(Member, block.Member)) { return false; }
      if (!Equals(ExpressionBlock, block.ExpressionBlock)) { return false; }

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
