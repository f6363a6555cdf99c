/*
 * Turns an expression tree into a tree of block objects that all share one SerializedExpression,
 * using a single stack as scratch space. Each override receives the node with its children already
 * visited, and its pops assume that every child has already pushed its block. The override pops
 * those blocks, wraps them with the node in a new block, pushes that block and returns the block's
 * translated expression, binding or initializer. The VisitExpressions, VisitBindings and
 * VisitInitializers overrides push each child list as one List entry. The root's block is left on
 * the stack for PopExpression.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  internal class SerializingExpressionVisitor : ExpressionVisitor {

    public SerializingExpressionVisitor(SerializedExpression serializedExpression) {
      this.SerializedExpression = serializedExpression;
    }

    public SerializedExpression SerializedExpression {
      get; private set;
    }

    /// <summary>
    /// A non-generic stack that mixes single blocks with lists of blocks. Every pop casts, so
    /// popping in a different order from the pushes throws InvalidCastException.
    /// </summary>
    private Stack _exprStack = new Stack();
    
    protected override Expression VisitBinary(BinaryExpression be, Expression leftExpr, Expression rightExpr) {
       // Left was pushed before Right, so Right comes off first.
       var rightBlock = PopExpression();
       var leftBlock = PopExpression();
       var exprBlock = new BinaryExpressionBlock(SerializedExpression, be, leftBlock, rightBlock);
       Push(exprBlock);
       return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitTypeIs(TypeBinaryExpression tbe, Expression expr) {
      var sourceBlock = PopExpression();
      var exprBlock = new TypeBinaryExpressionBlock(SerializedExpression, tbe, sourceBlock);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitUnary(UnaryExpression ue, Expression operandExpr) {
      var operandBlock = PopExpression();
      var exprBlock = new UnaryExpressionBlock(SerializedExpression, ue, operandBlock);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;

    }

    protected override Expression VisitParameter(ParameterExpression pe) {
      // Leaf nodes pop nothing and push one block.
      var exprBlock = new ParameterExpressionBlock(SerializedExpression, pe);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;

    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var exprBlock = new ConstantExpressionBlock(SerializedExpression, ce);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;

    }

    protected override Expression VisitNewArray(NewArrayExpression nae, IEnumerable<Expression> expressions) {
      // The elements arrive as one list pushed by VisitExpressions.
      var exprBlocks = PopExpressions();
      var exprBlock = new NewArrayExpressionBlock(SerializedExpression, nae, exprBlocks);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;

    }

    protected override Expression VisitNew(NewExpression ne, IEnumerable<Expression> argExpressions) {
      // Constructor arguments come as one list, and a parameterless constructor gives an empty
      // list.
      var argBlocks = PopExpressions();
      var exprBlock = new NewExpressionBlock(SerializedExpression, ne, argBlocks);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitLambda(LambdaExpression le, Expression bodyExpr, IEnumerable<ParameterExpression> parameterExpressions) {
      // Pops the parameters before the body, so the parameter list must have been pushed after the
      // body block.
      var parameterBlocks = PopExpressions();
      var bodyBlock = PopExpression();
      var exprBlock = new LambdaExpressionBlock(SerializedExpression, le, bodyBlock, parameterBlocks);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var argBlocks = PopExpressions();
      // A static method has no target, so no block was pushed for one and none is popped.
      var objectBlock = (objectExpr != null) ? PopExpression() : null;
      var exprBlock = new MethodCallExpressionBlock(SerializedExpression, mce, objectBlock, argBlocks);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding> bindings) {
      // The bindings list is popped first, since it was pushed after the block for the
      // NewExpression.
      var bindingBlocks = PopBindings();
      var newExprBlock = PopExpression();
      var exprBlock = new MemberInitExpressionBlock(SerializedExpression, mie, newExprBlock, bindingBlocks);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      // A static field or property has no instance expression, so no block was pushed for it.
      var contextBlock = (me.Expression != null) ? PopExpression() : null;
      var exprBlock = new MemberExpressionBlock(SerializedExpression, me, contextBlock);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override Expression VisitListInit(ListInitExpression lie, Expression newExpr, IEnumerable<ElementInit> initializers) {
      // The initializer list is on top, above the block for the constructor call.
      var initializerBlocks = PopInitializers();
      var exprBlock = PopExpression();
      var listInitBlock = new ListInitExpressionBlock(SerializedExpression, lie, exprBlock, initializerBlocks);
      Push(listInitBlock);
      return listInitBlock.TranslatedExpression;

    }

    protected override Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) {
      // Popped in the reverse of the Test, IfTrue, IfFalse order.
      var ifFalseBlock = PopExpression();
      var ifTrueBlock = PopExpression();
      var testBlock = PopExpression();
      var exprBlock = new ConditionalExpressionBlock(SerializedExpression, ce, testBlock, ifTrueBlock, ifFalseBlock);
      Push(exprBlock);
      return exprBlock.TranslatedExpression;
    }

    protected override MemberBinding VisitBindingMemberBinding(MemberMemberBinding binding, IEnumerable<MemberBinding> bindings) {
      // The nested bindings come as the single list pushed by VisitBindings.
      var bindingBlocks = PopBindings();
      var bindingBlock = new MemberMemberBindingBlock(SerializedExpression, binding, bindingBlocks);
      Push(bindingBlock);
      return bindingBlock.TranslatedBinding;

    }

    protected override MemberBinding VisitBindingListBinding(MemberListBinding binding, IEnumerable<ElementInit> initializers) {
      // The list binding's initializers come as the list pushed by VisitInitializers.
      var initializerBlocks = PopInitializers();
      var bindingBlock = new MemberListBindingBlock(SerializedExpression, binding, initializerBlocks);
      Push(bindingBlock);
      return bindingBlock.TranslatedBinding;
    }

    protected override MemberBinding VisitBindingAssignment(MemberAssignment binding, Expression expr) {
      var exprBlock = PopExpression();
      var bindingBlock = new MemberAssignmentBindingBlock(SerializedExpression, binding, exprBlock);
      Push(bindingBlock);
      return bindingBlock.TranslatedBinding;
    }

    protected override ElementInit VisitInitializer(ElementInit initializer, IEnumerable<Expression> arguments) {
      var exprBlocks = PopExpressions();
      var initializerBlock = new InitializerBlock(SerializedExpression, initializer, exprBlocks);
      Push(initializerBlock);
      return initializerBlock.TranslatedInitializer;

    }

    protected override IEnumerable<Expression> VisitExpressions(IEnumerable<Expression> expressions) {
      var ae = new List<Expression>();
      var blocks = new List<ExpressionBlock>();
      foreach (var expr in expressions) {
        ae.Add(VisitExpression(expr));
        // Visiting one element leaves exactly one block on top, which moves straight into the
        // list, so the stack grows by only one entry for the whole sequence. An empty sequence
        // still pushes an empty list, which keeps each caller's single pop balanced.
        blocks.Add(PopExpression());
      };
      Push(blocks);
      return ae;
    }

    protected override IEnumerable<ParameterExpression> VisitExpressions(IEnumerable<ParameterExpression> expressions) {
      var ae = new List<ParameterExpression>();
      var blocks = new List<ExpressionBlock>();
      foreach (var expr in expressions) {
        ae.Add((ParameterExpression)VisitExpression(expr));
        // Same as above for parameter lists, with each visited node cast back to
        // ParameterExpression.
        blocks.Add(PopExpression());
      };
      Push(blocks);
      return ae;
    }

    protected override IEnumerable<MemberBinding> VisitBindings(IEnumerable<MemberBinding> bindings) {
      var ae = new List<MemberBinding>();
      var blocks = new List<MemberBindingBlock>();
      foreach (var binding in bindings) {
        ae.Add(VisitBinding(binding));
        // The binding overrides each push one MemberBindingBlock, which is moved off here into the
        // list.
        blocks.Add(PopBinding());
      };
      Push(blocks);
      return ae;
    }

    /// <summary>
    /// Each initializer is visited after its arguments, then the blocks are collected into one list entry.
    /// </summary>
    protected override IEnumerable<ElementInit> VisitInitializers(IEnumerable<ElementInit> initializers) {
      var ae = new List<ElementInit>();
      var blocks = new List<InitializerBlock>();
      foreach (var init in initializers) {
        // VisitExpressions pushes the argument list, and VisitInitializer pops it and pushes one
        // InitializerBlock. PopInitializer then takes that block, leaving the stack as it was
        // before this element.
        ae.Add(VisitInitializer(init, VisitExpressions(init.Arguments)));
        blocks.Add(PopInitializer());
      };
      // An empty initializer sequence still pushes an empty list.
      Push(blocks);

      return ae;
    }
    /// <summary>
    /// The Push overloads limit the entries that reach the stack to a single block or one typed
    /// list.
    /// </summary>
    private void Push(AbstractBlock block) {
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
    /// Internal rather than private like the other pops, so other code in the assembly can take the
    /// root block left after a visit.
    /// </summary>
    internal ExpressionBlock PopExpression() {
      return (ExpressionBlock)(_exprStack.Pop());
    }

    private List<ExpressionBlock> PopExpressions() {
      return (List<ExpressionBlock>)(_exprStack.Pop());
    }

    private InitializerBlock PopInitializer() {
      return (InitializerBlock)(_exprStack.Pop());
    }

    private List<InitializerBlock> PopInitializers() {
      return (List<InitializerBlock>)(_exprStack.Pop());
    }

    private MemberBindingBlock PopBinding() {
      return (MemberBindingBlock)(_exprStack.Pop());
    }

    private List<MemberBindingBlock> PopBindings() {
      return (List<MemberBindingBlock>)(_exprStack.Pop());

    }
    
  }
}
