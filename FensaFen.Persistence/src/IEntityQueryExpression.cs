namespace FensaFen.Persistence {
  /// <summary>
  /// One element of the postfix expression list of an <see cref="EntityQuery"/>: an
  /// <see cref="EntityQueryClause"/>, an <see cref="EntitySubquery"/> or an <see cref="EntityBooleanOp"/>.
  /// </summary>
  public interface IEntityQueryExpression {
  }
}
