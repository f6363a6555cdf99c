/*
 * Turns a LINQ expression tree into a tree of block objects that all share one
 * SerializedExpression. The base visitor visits a node's children before calling the override for
 * that node. Each override pops the blocks its children left on a shared object stack, builds one
 * block for its own node, pushes it, and returns the block's translated node so the base can
 * rebuild the tree from translated parts. The collection visits gather their per-element blocks
 * into a single list, which sits on the stack as one item. After a whole tree is visited, the
 * root's block is the item on top of the stack.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// ExpressionVisitor used to create a AbstractBlock tree from an Expression tree.
  /// </summary>
  internal class SerializingExpressionVisitor : ExpressionVisitor {

    /// <summary>
    /// Every block built by the overrides is given this SerializedExpression, so one visitor
    /// instance serves one serialized expression.
    /// </summary>
    public SerializingExpressionVisitor(SerializedExpression/*!*/ serializedExpression) {
      this.SerializedExpression = serializedExpression;
    }

    #region stack operations
    /// <summary>
    /// Holds single blocks and lists of blocks; each override pops what its children pushed, in
    /// reverse of visit order, and pushes exactly one item, so the stack's shape must match the
    /// base visitor's traversal exactly.
    /// </summary>
    private Stack<Object> _exprStack = new Stack<Object>();
    #endregion

    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    public SerializedExpression SerializedExpression { get; private set; }

    #region visitor overrides

    /// <summary>
    /// The already-visited leftExpr and rightExpr arguments are not used. The child blocks are
    /// taken from the stack, where both children pushed one block each.
    /// </summary>
    protected override Expression VisitBinary(BinaryExpression be, Expression leftExpr, Expression rightExpr) {
      // Right was visited last, so it is popped first.
      ExpressionBlock right = PopExpression();
      ExpressionBlock left = PopExpression();
      // The node's operator and method come from be itself; only the operands are taken as blocks.
      var binaryExpressionBlock = new BinaryExpressionBlock(SerializedExpression, be, left, right);
      Push(binaryExpressionBlock);
      // This return value replaces be in the rebuilt tree, so each parent works with translated
      // children.
      return binaryExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// Only the operand was pushed by a child visit; the tested type is read from tbe when the
    /// block is built.
    /// </summary>
    protected override Expression VisitTypeIs(TypeBinaryExpression tbe, Expression expr) {
      ExpressionBlock operand = PopExpression();
      var typeBinaryExpressionBlock = new TypeBinaryExpressionBlock(SerializedExpression, tbe, operand);
      Push(typeBinaryExpressionBlock);
      return typeBinaryExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// One operand block is popped, whatever the unary operator, since the base visits only the
    /// single operand.
    /// </summary>
    protected override Expression VisitUnary(UnaryExpression ue, Expression operandExpr) {
      ExpressionBlock operand = PopExpression();
      var unaryExpressionBlock = new UnaryExpressionBlock(SerializedExpression, ue, operand);
      Push(unaryExpressionBlock);
      return unaryExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// A leaf, so nothing is popped and exactly one block is pushed.
    /// </summary>
    protected override Expression VisitParameter(ParameterExpression pe) {
      var parameterExpressionBlock = new ParameterExpressionBlock(SerializedExpression, pe);
      Push(parameterExpressionBlock);
      return parameterExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// Also a leaf: the constant's value travels inside ce, and no child block exists.
    /// </summary>
    protected override Expression VisitConstant(ConstantExpression ce) {
      var constantExpressionBlock = new ConstantExpressionBlock(SerializedExpression, ce);
      Push(constantExpressionBlock);
      return constantExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// The element blocks arrive as one list pushed by VisitExpressions, so a single PopExpressions
    /// takes all of them in source order.
    /// </summary>
    protected override Expression VisitNewArray(NewArrayExpression nae, IEnumerable<Expression/*!*/>/*!*/ expressions) {
      var expressionBlocks = PopExpressions();
      var newArrayExpressionBlock = new NewArrayExpressionBlock(SerializedExpression, nae, expressionBlocks);
      Push(newArrayExpressionBlock);
      return newArrayExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// Constructor arguments follow the same single-list pattern as array elements.
    /// </summary>
    protected override Expression VisitNew(NewExpression ne, IEnumerable<Expression/*!*/>/*!*/ argExpressions) {
      List<ExpressionBlock/*!*/>/*!*/ argsExprs = PopExpressions();
      var newExpressionBlock = new NewExpressionBlock(SerializedExpression, ne, argsExprs);
      Push(newExpressionBlock);
      return newExpressionBlock.TranslatedExpression;
    }

    protected override Expression VisitLambda(LambdaExpression le, Expression bodyExpr, IEnumerable<ParameterExpression/*!*/>/*!*/ parameterExpressions) {
      // The base visitor visits the body before the parameters, so the parameter list sits above
      // the body.
      var parameterExpressionBlocks = PopExpressions();
      // The body block lies under the parameter list, because the body was visited first.
      ExpressionBlock operand = PopExpression();
      var lambdaExpressionBlock = new LambdaExpressionBlock(SerializedExpression, le, operand, parameterExpressionBlocks);
      Push(lambdaExpressionBlock);
      return lambdaExpressionBlock.TranslatedExpression;
    }


    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression/*!*/>/*!*/ argExpressions) {
      // Arguments are pushed as one list after the instance; the instance is only present for
      // non-static calls, so popping it unconditionally would consume a block belonging to the
      // parent.
      var argExpressionBlocks = PopExpressions();
      // For a static call the base visits no instance, so only the argument list is popped. For a
      // call like s.ToLower() the instance block for s sits under its empty argument list.
      ExpressionBlock instanceBlock = (objectExpr != null) ? PopExpression() : null;
      var methodCallExpressionBlock = new MethodCallExpressionBlock(SerializedExpression, mce, instanceBlock, argExpressionBlocks);
      Push(methodCallExpressionBlock);
      return methodCallExpressionBlock.TranslatedExpression;
    }

    protected override Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding/*!*/>/*!*/ bindings) {
      // Bindings list was pushed after the New expression, so it comes off first.
      var memberBindingBlocks = PopBindings();
      // This block comes from visiting the NewExpression that the initializer starts from.
      ExpressionBlock instanceBlock = PopExpression();
      var memberInitExpressionBlock = new MemberInitExpressionBlock(SerializedExpression, mie, instanceBlock, memberBindingBlocks);
      Push(memberInitExpressionBlock);
      return memberInitExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// A static member access has a null me.Expression and no pushed child, so nothing is popped.
    /// For t.Name, the block for parameter t is popped.
    /// </summary>
    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      ExpressionBlock instanceBlock = (me.Expression != null) ? PopExpression() : null;
      var memberExpressionBlock = new MemberExpressionBlock(SerializedExpression, me, instanceBlock);
      Push(memberExpressionBlock);
      return memberExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// The list of initializer blocks was pushed after the New expression, so it comes off first.
    /// </summary>
    protected override Expression VisitListInit(ListInitExpression lie, Expression newExpr, IEnumerable<ElementInit/*!*/>/*!*/ initializers) {
      var initializerBlocks = PopInitializers();
      ExpressionBlock instanceBlock = PopExpression();
      var listInitExpressionBlock = new ListInitExpressionBlock(SerializedExpression, lie, instanceBlock, initializerBlocks);
      Push(listInitExpressionBlock);
      return listInitExpressionBlock.TranslatedExpression;
    }

    protected override Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) {
      // Popped in reverse of test, ifTrue, ifFalse.
      ExpressionBlock ifFalseBlock = PopExpression();
      ExpressionBlock ifTrueBlock = PopExpression();
      ExpressionBlock testBlock = PopExpression();
      // All three branch blocks are kept, even though only one branch is taken when the expression
      // runs.
      var conditionalExpressionBlock = new ConditionalExpressionBlock(SerializedExpression, ce, testBlock, ifTrueBlock, ifFalseBlock);
      Push(conditionalExpressionBlock);
      return conditionalExpressionBlock.TranslatedExpression;
    }

    /// <summary>
    /// Only the nested bindings' list is on the stack; the member being initialized is read from
    /// binding.
    /// </summary>
    protected override MemberBinding VisitBindingMemberBinding(MemberMemberBinding binding, IEnumerable<MemberBinding/*!*/>/*!*/ bindings) {
      var memberBindingBlocks = PopBindings();
      var memberMemberBindingBlock = new MemberMemberBindingBlock(SerializedExpression, binding, memberBindingBlocks);
      Push(memberMemberBindingBlock);
      return memberMemberBindingBlock.TranslatedBinding;
    }

    /// <summary>
    /// The element initializers of the list member arrive as one list from VisitInitializers.
    /// </summary>
    protected override MemberBinding VisitBindingListBinding(MemberListBinding binding, IEnumerable<ElementInit/*!*/>/*!*/ initializers) {
      var initializerBlocks = PopInitializers();
      var memberListBindingBlock = new MemberListBindingBlock(SerializedExpression, binding, initializerBlocks);
      Push(memberListBindingBlock);
      return memberListBindingBlock.TranslatedBinding;
    }

    /// <summary>
    /// The popped block is the visited value expression that is assigned to the member, not an
    /// object instance.
    /// </summary>
    protected override MemberBinding VisitBindingAssignment(MemberAssignment binding, Expression expr) {
      ExpressionBlock instanceBlock = PopExpression();
      var memberAssignmenttBindingBlock = new MemberAssignmentBindingBlock(SerializedExpression, binding, instanceBlock);
      Push(memberAssignmenttBindingBlock);
      return memberAssignmenttBindingBlock.TranslatedBinding;
    }

    /// <summary>
    /// The argument list popped here was pushed by the VisitExpressions call that VisitInitializers
    /// makes just before.
    /// </summary>
    protected override ElementInit VisitInitializer(ElementInit initializer, IEnumerable<Expression/*!*/>/*!*/ arguments) {
      var argumentBlocks = PopExpressions();
      var initializerBlock = new InitializerBlock(SerializedExpression, initializer, argumentBlocks);
      Push(initializerBlock);
      return initializerBlock.TranslatedInitializer;

    }

    protected override IEnumerable<Expression> VisitExpressions(IEnumerable<Expression/*!*/>/*!*/ expressions) {
      List<Expression> expressionList = new List<Expression>();
      var expressionBlockList = new List<ExpressionBlock>();
      foreach (Expression e in expressions) {
        // Each visited element pushes one block, which is popped straight away so the list
        // replaces the elements as a single stack item; an empty input still pushes an empty list.
        expressionList.Add(VisitExpression(e));
        expressionBlockList.Add(PopExpression());
      }
      // The whole list is pushed as one item, even when it is empty, so parents can always pop
      // exactly one item per collection.
      Push(expressionBlockList);
      return expressionList;
    }

    /// <summary>
    /// Parameter lists follow the same one-list rule as VisitExpressions, so a lambda with two
    /// parameters leaves a single list of two blocks.
    /// </summary>
    protected override IEnumerable<ParameterExpression> VisitExpressions(IEnumerable<ParameterExpression/*!*/>/*!*/ expressions) {
      var parameterExpressionList = new List<ParameterExpression>();
      var expressionBlockList = new List<ExpressionBlock>();
      foreach (var e in expressions) {
        // The cast holds because visiting a ParameterExpression returns the translated parameter
        // from VisitParameter.
        parameterExpressionList.Add((ParameterExpression) VisitExpression(e));
        expressionBlockList.Add(PopExpression());
      }
      Push(expressionBlockList);
      return parameterExpressionList;
    }

    /// <summary>
    /// Each binding visit pushes one MemberBindingBlock. It is popped straight away, and the blocks
    /// are pushed again together as a single list.
    /// </summary>
    protected override IEnumerable<MemberBinding> VisitBindings(IEnumerable<MemberBinding> bindings) {
      var memberBindingList = new List<MemberBinding>();
      var memberBindingBlockList = new List<MemberBindingBlock>();
      foreach (var e in bindings) {
        memberBindingList.Add(VisitBinding(e));
        memberBindingBlockList.Add(PopBinding());
      }
      Push(memberBindingBlockList);
      return memberBindingList;
    }

    protected override IEnumerable<ElementInit> VisitInitializers(IEnumerable<ElementInit/*!*/>/*!*/ initializers) {
      var initList = new List<ElementInit>();
      var initializerBlockList = new List<InitializerBlock>();
      foreach (ElementInit e in initializers) {
        // VisitInitializer pushes one InitializerBlock per element, collected here into one list.
        initList.Add(VisitInitializer(e, VisitExpressions(e.Arguments)));
        initializerBlockList.Add(PopInitializer());
      }
      Push(initializerBlockList);
      return initList;
    }
    #endregion

    #region stack maintenance methods

    /// <summary>
    /// The typed overloads limit the stack to single blocks and the three list kinds that the pop
    /// methods expect.
    /// </summary>
    private void Push(AbstractBlock/*!*/ block) {
      _exprStack.Push(block);
    }

    private void Push(List<ExpressionBlock> blocks) {
      _exprStack.Push(blocks);
    }

    private void Push(List<MemberBindingBlock> blocks) {
      _exprStack.Push(blocks);
    }

    private void Push(List<InitializerBlock> blocks) {
      _exprStack.Push(blocks);
    }

    /// <summary>
    /// Casts fail if the stack top is a list or other block kind, which signals a push/pop mismatch
    /// in an override.
    /// </summary>
    internal  ExpressionBlock PopExpression() {
      return (ExpressionBlock)_exprStack.Pop();
    }

    /// <summary>
    /// The cast needs the exact List&lt;ExpressionBlock&gt; type; a binding or initializer list on
    /// top fails here.
    /// </summary>
    private List<ExpressionBlock> PopExpressions() {
      return (List<ExpressionBlock>)_exprStack.Pop();
    }

    private InitializerBlock PopInitializer() {
      return (InitializerBlock)_exprStack.Pop();
    }

    private List<InitializerBlock> PopInitializers() {
      return (List<InitializerBlock>)_exprStack.Pop();
    }

    /// <summary>
    /// Used only inside VisitBindings, right after one binding is visited.
    /// </summary>
    private MemberBindingBlock PopBinding() {
      return (MemberBindingBlock)_exprStack.Pop();
    }

    /// <summary>
    /// Popped by a member-init or nested member binding after VisitBindings pushed the list.
    /// </summary>
    private List<MemberBindingBlock> PopBindings() {
      return (List<MemberBindingBlock>)_exprStack.Pop();
    }


    #endregion

  }
}
