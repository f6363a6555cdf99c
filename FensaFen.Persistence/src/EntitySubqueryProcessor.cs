using System;
using System.Collections.Generic;

namespace FensaFen.Persistence
{
  /// <summary>
  /// Examines an <see cref="EntityQuery"/> expression and determines whether it contains any
  /// <see cref="EntitySubquery"/> objects that are connected to the rest of the expression with 
  /// a Not operator. This is required so that we can distinguish such expressions from other 
  /// subqueries for separate processing during fetches.
  /// </summary>
  public class EntitySubqueryProcessor : IEntityQueryExpressionProcessor<bool> {
    // stacks of expressions within the same bool expression, in order in which they occur.
    private Stack<EntitySubquery> mSubqueriesWithoutNotStack =
      new Stack<EntitySubquery>();
    private Stack<EntitySubquery> mSubqueriesWithNotStack =
      new Stack<EntitySubquery>();
    // for each operand that returned true, the number of un-negated subqueries it contains.
    private Stack<int> mPendingCountStack = new Stack<int>();

    /// <summary>
    /// Constructs an EntitySubqueryProcessor and has it process the specified query.
    /// </summary>
    /// <param name="pEntityQuery"></param>
    public EntitySubqueryProcessor(EntityQuery pEntityQuery) {
      // Processing runs in the constructor, so the Get methods return final results as soon as the
      // object exists.
      EntityQueryProcessingManager.ProcessQuery(pEntityQuery, this);
    }

    /// <summary>
    /// Returns the subqueries that are not connected to the rest
    /// of the expression with a NOT.
    /// </summary>
    /// <returns></returns>
    public EntitySubquery[] GetSubqueriesWithoutNot() {
      // Stack.ToArray returns items newest first, so the array is in the reverse of the order in
      // which the subqueries were found.
      return mSubqueriesWithoutNotStack.ToArray();
    }

    /// <summary>
    /// Returns the subqueries that are connected to the rest of the expression with a NOT.
    /// </summary>
    /// <returns></returns>
    public EntitySubquery[] GetSubqueriesWithNot() {
      return mSubqueriesWithNotStack.ToArray();
    }

    #region IEntityQueryExpressionProcessor<bool> Members

    /// <summary>
    /// Will never be called during processing;
    /// required for compliance with <see cref="IEntityQueryExpressionProcessor{T}"/> and <see cref="EntityQueryProcessingManager.ProcessQuery"/>.
    /// </summary>
    /// <param name="pClause"></param>
    /// <returns>false</returns>
    public bool ProcessQueryClause(EntityQueryClause pClause) {
      // this will never get called
      return false;
    }

    /// <summary>
    /// Pushes the subquery on a stack based on whether an enclosing NOT has
    /// been encountered.
    /// </summary>
    /// <param name="pSubquery"></param>
    /// <returns>Always returns true.</returns>
    public bool ProcessSubquery(EntitySubquery pSubquery) {
      // Every subquery is first pushed as un-negated; an enclosing NOT moves it later. Returning
      // true tells the parent operator that a subquery sits directly below it.
      mSubqueriesWithoutNotStack.Push(pSubquery);
      mPendingCountStack.Push(1);
      return true;
    }

    /// <summary>
    /// Logical OR.
    /// </summary>
    /// <param name="pBoolOp"></param>
    /// <param name="pArg1"></param>
    /// <param name="pArg2"></param>
    /// <returns>True if pArg1 or pArg2 is true.</returns>
    public bool ProcessBinaryOperator(EntityBooleanOp pBoolOp, bool pArg1,
                                      bool pArg2) {
      // The result is true when either operand contains a subquery that has not already been moved
      // under a NOT.
      int lCount = (pArg2 ? mPendingCountStack.Pop() : 0) + (pArg1 ? mPendingCountStack.Pop() : 0);
      if (lCount > 0) mPendingCountStack.Push(lCount);
      return pArg1 || pArg2;
    }

    /// <summary>
    /// Processes the unary expressions and moves subqueries
    /// to a different stack if appropriate.
    /// </summary>
    /// <param name="pBoolOp"></param>
    /// <param name="pArg1"></param>
    /// <returns>False if a subquery was moved under a NOT; otherwise pArg1.</returns>
    public bool ProcessUnaryOperator(EntityBooleanOp pBoolOp, bool pArg1) {
      // not is only possible unary

      // if there is a parent with a NOT, then move things around
      // to the "new" stack and return false.
      if (pArg1 && pBoolOp.Equals(EntityBooleanOp.Not)) {
        // All un-negated subqueries produced by the NOT operand are moved. Returning false stops
        // an outer NOT from moving them a second time.
        int lCount = mPendingCountStack.Pop();
        for (int i = 0; i < lCount; i++)
          mSubqueriesWithNotStack.Push(mSubqueriesWithoutNotStack.Pop());
        return false;
      }
      // Other unary operators, or a NOT over an operand with no pending subquery, pass the flag
      // through unchanged.
      return pArg1;
    }
    #endregion
  }
}
