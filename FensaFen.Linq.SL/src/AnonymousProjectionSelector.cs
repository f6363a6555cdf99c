/*
 * Gathers projection selectors into one flat list and turns them into a lambda that creates a
 * runtime-built type, such as t => new X { A = t.A, B = t.B }. Nested AnonymousProjectionSelectors
 * are unpacked into their children when the selector is built. GetDynamicTypeInfo makes the
 * dynamic type from each selector's alias and return type, and CreateNewLambda binds that type's
 * properties to the selectors' member expressions. Both the type info and the lambda are cached
 * after their first use, so the instance type must already be set on the children before either is
 * asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;
using System.Linq;

#pragma warning disable 1591

namespace FensaFen.Linq {
  public class AnonymousProjectionSelector : SelectorCollection<ProjectionSelector, AnonymousProjectionSelector>, IProjectionSelector, IHasLazyInstanceType {

    public AnonymousProjectionSelector() { }

    protected AnonymousProjectionSelector(AnonymousProjectionSelector other) : base(other) { }

    /// <summary>
    /// Hands the array to the enumerable constructor, which does all of the flattening.
    /// </summary>
    public AnonymousProjectionSelector(params IProjectionSelector[] selectors) : this(selectors.Cast<IProjectionSelector>()) { }

    /// <summary>
    /// Any argument that is not a ProjectionSelector is cast to AnonymousProjectionSelector, so
    /// another IProjectionSelector implementation fails here with InvalidCastException.
    /// </summary>
    public AnonymousProjectionSelector(IEnumerable<IProjectionSelector> selectors) {
      selectors.ForEach(s => {
        if (s is ProjectionSelector) {
          Selectors.Add((ProjectionSelector)s);
        } else {
          Selectors.AddRange(((AnonymousProjectionSelector)s).Selectors);
        }
      });
    }

    public Type ProjectionType {
      get { 
        // Returns null until an instance type is known, because the dynamic type cannot be built
        // before then.
        if (InstanceType == null) return null;
        return GetDynamicTypeInfo().DynamicType; 
      }
    }

    private LambdaExpression _lambdaExpr;
    /// <summary>
    /// Only the first call builds the lambda, and later calls return that cached lambda whatever
    /// delegateType they pass.
    /// </summary>
    public LambdaExpression ToLambdaExpression(Type delegateType = null) {
      if (_lambdaExpr == null) {
        _lambdaExpr = CreateNewLambda(GetDynamicTypeInfo(), Selectors, delegateType);
      }
      return _lambdaExpr;
    }

    /// <summary>
    /// Pushes the type to every child selector, since each child builds its member expression from
    /// its own InstanceType.
    /// </summary>
    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      Selectors.ForEach(s => s.InstanceType = instanceType);
    }

    #region Private methods

    private DynamicTypeInfo _dynamicTypeInfo;
    private DynamicTypeInfo GetDynamicTypeInfo() {
      if (_dynamicTypeInfo == null) {
        // The aliases become the dynamic type's property names, so a chained selector or a
        // method-signature member with no alias has no name to use, and the check fails.
        var missingAliases = Selectors.Where(ps => String.IsNullOrEmpty(ps.Alias) && (ps.IsChainedSelector || ps.Members.Any(member => member is MemberSelector.MethodSignature))).ToList();
        if (missingAliases.Any()) {
          throw new InvalidOperationException("The following selectors need an 'Alias' to be used in an AnonymousProjectionSelector: " + missingAliases.Select(s => s.ToString()).ToAggregateString("\n"));
        }
        // The aliases and return types are passed in selector order, and that is the order
        // CreateNewLambda relies on.
        _dynamicTypeInfo = DynamicTypeInfo.FindOrCreate(Selectors.Select(ps => ps.Alias), Selectors.Select(ps => ps.ReturnType));
      }
      return _dynamicTypeInfo;
    }

    private LambdaExpression CreateNewLambda(DynamicTypeInfo dti, IEnumerable<ProjectionSelector> selectors, Type delegateType) {
      // Types the lambda parameter from the first selector's InstanceType, so an empty collection
      // throws InvalidOperationException here.
      var paramExpr = Expression.Parameter(selectors.First().InstanceType, "t");
      var createEmptyNewExpression = Expression.New(dti.DynamicEmptyConstructor);
      var selectorExprs = selectors.Select(s => s.BuildMemberExpression(paramExpr));
      var props = dti.DynamicType.GetProperties();
      // Pairs properties with expressions by position, so property order must match selector
      // order; Zip stops at the shorter sequence.
      var bindings = props.Zip(selectorExprs, (prop, expr) => Expression.Bind(prop, expr)).Cast<MemberBinding>();
      var createMemberInitExpression = Expression.MemberInit(createEmptyNewExpression, bindings);


      LambdaExpression lambda;
      // Without a delegate type, Expression.Lambda infers Func<instance type, dynamic type>.
      if (delegateType == null) {
        lambda = Expression.Lambda(createMemberInitExpression, paramExpr);
      } else {
        lambda = Expression.Lambda(delegateType, createMemberInitExpression, paramExpr);
      }
      return lambda;
    }

    #endregion


  }
}
