using System;
using System.Collections;
using System.Text;

using FensaFen.Util;

namespace FensaFen.Persistence {

  /// <summary>
  /// Provides a validated <see cref="String"/> expression for an <see cref="EntityQuery"/>.
  /// </summary>
  public class EntityQueryDataFormatter : IEntityQueryExpressionProcessor<string> {
    private static readonly EntityQueryDataFormatter msInstance = new EntityQueryDataFormatter();

    private EntityQueryDataFormatter() {
      
    }

    /// <summary>
    /// Returns the validated query expression syntax for the <see cref="EntityQuery"/> passed in.
    /// </summary>
    /// <param name="pEntityQuery">A <see cref="EntityQuery"/>. Cannot be null.</param>
    /// <returns>A validated <see cref="String"/>.</returns>
    public static string GetWhereExpression(EntityQuery pEntityQuery) {
      // A schema query must return columns but no rows, so it uses a condition that is always
      // false.
      if (pEntityQuery.IsSchemaQuery) return " (1 = 0) ";

      var whereStatement = EntityQueryProcessingManager.ProcessQuery(pEntityQuery, msInstance);
      // A query with no expressions produces default(string), which is null; it is returned as
      // empty text.
      if (whereStatement == null) whereStatement = string.Empty;
      return whereStatement;
    }

    /// <summary>
    /// Process the specified query clause.
    /// </summary>
    /// <param name="pClause">The query <see cref="EntityQueryClause"/> to process.</param>
    /// <returns>A string containing the result of applying the processor to the <see cref="EntityQueryClause"/>.</returns>
    string IEntityQueryExpressionProcessor<string>.ProcessQueryClause(EntityQueryClause pClause) {
      // The filter uses the underlying type and the converted value, so that literals match the
      // column type of the in-memory table.
      return DataSetQueryFormatter.Instance.FormatQueryClause(
        pClause.ColumnName, pClause.UnderlyingColumnDataType, pClause.Operator, pClause.TransformedColumnValue);
    }

    /// <summary>
    /// Processes the specified subquery.
    /// </summary>
    /// <param name="pEntitySubquery">The subquery <see cref="EntitySubquery"/> to process.</param>
    /// <returns>A string containing the result of applying the processor to the <see cref="EntitySubquery"/>.</returns>
    string IEntityQueryExpressionProcessor<string>.ProcessSubquery(EntitySubquery pEntitySubquery) {
      return "Subquery: (" + pEntitySubquery.EntityRelation + " and " + pEntitySubquery.EntityType.Name + "(" + GetWhereExpression(pEntitySubquery) + "))";
    }

    /// <summary>
    /// Processes the specified binary operation.
    /// </summary>
    /// <param name="pOperator">The <see cref="EntityBooleanOp"/>.</param>
    /// <param name="pClause1">The first clause.</param>
    /// <param name="pClause2">The second clause.</param>
    /// <returns>A string containing the result of applying the processor to the binary operation.</returns>
    string IEntityQueryExpressionProcessor<string>.ProcessBinaryOperator(EntityBooleanOp pOperator, string pClause1, string pClause2) {
      var sb = new StringBuilder(256);
      sb.Append("(");
      sb.Append(pClause1);
      // No spaces are added around the operator, so the operator's Value must carry its own
      // spacing for the text to be valid.
      sb.Append(pOperator.Value);
      sb.Append(pClause2);
      sb.Append(")");
      return sb.ToString();
    }

    /// <summary>
    /// Processes the specified unary operation.
    /// </summary>
    /// <param name="pOperator">The <see cref="EntityBooleanOp"/>.</param>
    /// <param name="pClause1">The clause.</param>
    /// <returns>A string containing the result of applying the processor to the unary operation.</returns>
    string IEntityQueryExpressionProcessor<string>.ProcessUnaryOperator(EntityBooleanOp pOperator, string pClause1) {
      var sb = new StringBuilder(256);
      sb.Append("(");
      sb.Append(pOperator.Value);
      sb.Append(pClause1);
      sb.Append(")");
      return sb.ToString();
    }
  }

  internal static class EntityQueryProcessingManager {

    /// <summary>
    /// Executes an <see cref="IEntityQueryExpressionProcessor{T}"/> for the query expressions of an <see cref="EntityQuery"/>.
    /// The processor will be executed for each expression using a postfix notation.
    /// </summary>
    /// <typeparam name="T">The result type of the processor.</typeparam>
    /// <param name="pEntityQuery">The entity query.</param>
    /// <param name="pProcessor">The <see cref="IEntityQueryExpressionProcessor{T}"/>.</param>
    /// <returns>The combined result of type 'T'.</returns>
    public static T ProcessQuery<T>(EntityQuery pEntityQuery, IEntityQueryExpressionProcessor<T> pProcessor) {
      // The expressions are in postfix order. Clauses and subqueries push their results, and
      // operators pop the operands they need.
      var stack = new System.Collections.Generic.Stack<T>();
      foreach (IEntityQueryExpression expr in pEntityQuery.QueryExpressions) {
        if (expr is EntityQueryClause) {
          T t = pProcessor.ProcessQueryClause((EntityQueryClause)expr);
          stack.Push(t);
          continue;
        }

        if (expr is EntitySubquery) {
          T t = pProcessor.ProcessSubquery((EntitySubquery)expr);
          stack.Push(t);
          continue;
        }

        if (EntityBooleanOp.And.Equals(expr) || EntityBooleanOp.Or.Equals(expr)) {
          // If there are too few operands, the operator is skipped silently and no error is
          // raised.
          if (stack.Count >= 2) {
            var op = (EntityBooleanOp) expr;
            // Operands are popped in reverse order, so clause1 is the one that was pushed earlier
            // and the original left-to-right order is kept.
            var clause2 = stack.Pop();
            var clause1 = stack.Pop();
            var result = pProcessor.ProcessBinaryOperator(op, clause1, clause2);
            stack.Push(result);
          }
          continue;
        }

        if (EntityBooleanOp.Not.Equals(expr)) {
          if (stack.Count >= 1) {
            var op = (EntityBooleanOp) expr;
            var clause1 = stack.Pop();
            var result = pProcessor.ProcessUnaryOperator(op, clause1);
            stack.Push(result);
          }
          continue;
        }

        throw new FensaFenException("Invalid query clause");
      }

      // and everything together in the case where there are multiple clauses.
      if (stack.Count > 0) {
        var retVal = stack.Pop();
        while (stack.Count > 0) {
          var newVal = stack.Pop();
          retVal = pProcessor.ProcessBinaryOperator(EntityBooleanOp.And, retVal, newVal);
        }

        return retVal;
      }

      // An empty query returns default(T), which is null for string results.
      return default(T);
    }
  }

}
