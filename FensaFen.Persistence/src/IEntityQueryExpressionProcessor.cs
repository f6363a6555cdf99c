namespace FensaFen.Persistence {

  /// <summary>
  /// This interface exists primarily for testing purposes.
  /// </summary>
  internal interface IEntityQueryExpressionProcessor<T> {
    /// <summary>Process a where clause.</summary>
    /// <param name="pClause">The clause to process.</param>
    T ProcessQueryClause(EntityQueryClause pClause);
    /// <summary>Process a subquery.</summary>
    /// <param name="pSubquery">The subquery to process.</param>
    T ProcessSubquery(EntitySubquery pSubquery);
    /// <summary>Process a binary operator.</summary>
    /// <param name="pBoolOp">The operator to process.</param>
    /// <param name="pArg1">The first operand.</param>
    /// <param name="pArg2">The second operand.</param>
    T ProcessBinaryOperator(EntityBooleanOp pBoolOp, T pArg1, T pArg2);
    /// <summary>Process a unary operator.</summary>
    /// <param name="pBoolOp">The operator to process.</param>
    /// <param name="pArg1">The first operand.</param>
    T ProcessUnaryOperator(EntityBooleanOp pBoolOp, T pArg1);
  }
}
