/*
 * Rewrites a LINQ expression tree built over client query objects so that it runs against an
 * Entity Framework ObjectContext. A constant holding an EntityQueryProxy or EntityQuery is
 * replaced by the expression of an ObjectSet created on the context, and the first such set is
 * kept in EdmSource. Nodes around ProjectedWrapper types from System.Data.Services namespaces are
 * simplified. Equals calls on predefined types with a constant argument become equality
 * comparisons, and all other nodes go to the base visitor.
 */
namespace FensaFen.EntityModel.Edm {
  using FensaFen.Core;
  using FensaFen.Core.Reflection;
  using FensaFen.Linq;
  using System;
  using System.Collections.Generic;
  using System.Data.Entity.Core.Objects;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  
  internal class EdmTransformVisitor : TransformExpressionVisitor
      {
        public EdmTransformVisitor(ObjectContext context) {
          this.Context = context;
        }

        public ObjectContext Context { get; private set; }

        public IQueryable EdmSource { get; private set; }

        protected override Expression VisitConstant(ConstantExpression ce) {
          var entityQueryProxy = ce.Value as EntityQueryProxy;
          if (entityQueryProxy != null) {
            return CreateObjectSet(entityQueryProxy.EntityType);
          }
          var entityQuery = ce.Value as EntityQuery;
          if (entityQuery != null) {
            return CreateObjectSet(entityQuery.ElementType);
          }

          return base.VisitConstant(ce);
        }
        protected override Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) {
          // this is a projection that we don't need
          if (IsProjectedWrapperType(ce.IfFalse.Type)) {
            return ifFalseExpr;
          }
          return base.VisitConditional(ce, testExpr, ifTrueExpr, ifFalseExpr);
        }

        protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {

          // translate constant 'Equals' expressions to binary equal expressions.
          if (mce.Method.Name == "Equals") {
            if (objectExpr != null && objectExpr.Type.IsPredefinedType(true)) {
              var constArg = argExpressions.FirstOrDefault() as ConstantExpression;
              if (constArg != null) {
                // The constant is retyped to the receiver's type because an Equal node needs
                // operands of one type; x.Name.Equals("abc") becomes x.Name == "abc". A value not
                // assignable to that type makes Expression.Constant throw ArgumentException.
                var rConst = Expression.Constant(constArg.Value, objectExpr.Type);
                return base.VisitBinary(Expression.MakeBinary(ExpressionType.Equal, objectExpr, rConst), objectExpr, rConst);
              }
            }
          }

          return base.VisitCall(mce, objectExpr, argExpressions);
        }

        protected override Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding> bindings) {
          if (IsProjectedWrapperNewExpression(newExpr)) {
            // created NewExpression inner wrapper that can be materialized
            var newBindings = bindings.Select(b => {
              // ProjectedProperty values are wrapped in a Convert to object; binding the operand
              // itself lets the value keep its own type. ToList below forces this lazy Select
              // before the node is built.
              if (b is MemberAssignment && b.Member.Name.StartsWith("ProjectedProperty")) {
                var unaryExpr = ((MemberAssignment)b).Expression as UnaryExpression;
                if (unaryExpr.NodeType == ExpressionType.Convert && unaryExpr.Type == typeof(object)) {
                  return Expression.Bind(b.Member, unaryExpr.Operand);
                }
              }
              return b;
            });

            return Expression.MemberInit((NewExpression)newExpr, newBindings.ToList().ToArray());
          } else {
            return base.VisitMemberInit(mie, newExpr, bindings);
          }
        }


        private bool IsProjectedWrapperNewExpression(Expression expr) {
          var nexpr = expr as NewExpression;
          if (nexpr == null) return false;
          var declaringType = nexpr.Constructor.DeclaringType;
          return IsProjectedWrapperType(declaringType);
        }

        private static bool IsProjectedWrapperType(Type declaringType) {
          if (declaringType.Name.StartsWith("ProjectedWrapper") &&
              declaringType.Namespace.StartsWith("System.Data.Services")) {
            return true;
          }
          return false;
        }

        private Expression CreateObjectSet(Type clientClrType) {
          // ensure that the mapping is in place.
          EdmMetadataHelper.Instance.GetEntityInfoForClientClrType(clientClrType, true);

          // The set is created for the last type, in GetSelfAndBaseClasses order, that
          // IsConcreteEntityType accepts; Last throws InvalidOperationException if none qualifies.
          var baseType = GetEdmBaseEntitySubtype(clientClrType);
          // DataServiceContext CreateQuery<Tlist>=> ObjectContext CreateObjectSet<Tlist>
          var oq = (IQueryable)CallGenericMethod(Context, "CreateObjectSet", baseType);
          // Later constants in the same tree still get their own sets, but only the first is kept
          // here.
          if (EdmSource == null) EdmSource = oq;

          // The set's own expression replaces the constant, so the rewritten tree is rooted in a
          // query the context can translate.
          var expr = oq.Expression;

          return expr;
        }


        private static object CallGenericMethod(object instance, string methodName, Type genericType, params object[] args) {
          var instType = instance.GetType();
          var method = instType.FindMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, new Type[] { genericType }, args.Select(a => { return a.GetType(); }).ToArray());
          return method.Invoke(instance, args);
        }

        private static Type GetEdmBaseEntitySubtype(Type type) {
          var eType = type.GetSelfAndBaseClasses().Last(t => EntityMetadata.IsConcreteEntityType(t));
          return eType;
        }

      }
}
