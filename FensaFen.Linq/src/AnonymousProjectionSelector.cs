/*
 * Combines several projection selectors into one that projects each source instance into a dynamic
 * type built from the selectors' aliases and return types. Composite selectors passed to the
 * constructor are flattened into their member selectors. The dynamic type and the lambda built
 * from it are each created on first use and then cached, so the selectors and their instance type
 * should be settled before ProjectionType or ToLambdaExpression is first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using System.Reflection;

namespace FensaFen.Linq {
  public class AnonymousProjectionSelector : SelectorCollection<ProjectionSelector, AnonymousProjectionSelector>, IProjectionSelector, IHasLazyInstanceType {

    public AnonymousProjectionSelector() {
    }

    protected AnonymousProjectionSelector(AnonymousProjectionSelector other) : base(other) {
    }

    public AnonymousProjectionSelector(params IProjectionSelector[] selectors) :
      this(selectors.Cast<IProjectionSelector>()) {
    }

    public AnonymousProjectionSelector(IEnumerable<IProjectionSelector> selectors) {
      // Any selector that is not a ProjectionSelector is cast to AnonymousProjectionSelector and
      // its selectors are spliced in order, keeping the list flat.
      selectors.ForEach( s => {
        if (s is ProjectionSelector) {
          Selectors.Add((ProjectionSelector) s);
        } else {
          Selectors.AddRange(((AnonymousProjectionSelector) s).Selectors);
        }
      });
    }

    public Type ProjectionType {
      get {
        // While no instance type is set, null is returned and no dynamic type is looked up.
        if (InstanceType == null) {
          return null;
        }
        return GetDynamicTypeInfo().DynamicType;
      }
    }

    public LambdaExpression ToLambdaExpression(Type delegateType = null) {

      // Only the first call builds the lambda, so a different delegateType passed on later calls
      // has no effect.
      if (_lambdaExpr == null) {
        _lambdaExpr = CreateNewLambda(GetDynamicTypeInfo(), Selectors, delegateType);
      }
      return _lambdaExpr;
    }

    #region Protected

    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      Selectors.ForEach(s => s.InstanceType = instanceType);
    }

    #endregion

    #region Private Methods

    private DynamicTypeInfo GetDynamicTypeInfo() {

      if (_dynamicTypeInfo == null) {
        // Selectors without an alias that are chained or contain a method-signature member are
        // rejected together, listed one per line in the exception.
        var badList = Selectors.Where(ps => String.IsNullOrEmpty(ps.Alias) && (ps.IsChainedSelector || ps.Members.Any(member => member is MemberSelector.MethodSignature))).ToList();

        if (badList.Any()) {
          throw new InvalidOperationException("The following selectors need an 'Alias' to be used in an AnonymousProjectionSelector: " + badList.Select(s => s.ToString()).ToAggregateString("\n"));
        }

        _dynamicTypeInfo = DynamicTypeInfo.FindOrCreate(Selectors.Select(ps => ps.Alias), Selectors.Select(ps => ps.ReturnType));
      }
      return _dynamicTypeInfo;
    }

    private LambdaExpression CreateNewLambda(DynamicTypeInfo dti, IEnumerable<ProjectionSelector> selectors, Type delegateType) {

      // The parameter type is taken from the first selector, so an empty list throws here.
      var paramExpr = Expression.Parameter(selectors.First().InstanceType, "t");
      var ctorExpr = Expression.New(dti.DynamicEmptyConstructor);
      var cvtExprs = selectors.Select(s => s.BuildMemberExpression(paramExpr));
      var propInfos = dti.DynamicType.GetProperties();
      // Properties and expressions are paired by position, so property order must follow selector
      // order, and Zip stops at the shorter sequence.
      var bindings = propInfos.Zip(cvtExprs, (prop, expr) => Expression.Bind(prop, expr));
      var memberInitFunc = Expression.MemberInit(ctorExpr, bindings.Cast<MemberBinding>());
      LambdaExpression lambdaExpr;
      if (delegateType == null) {
        lambdaExpr = Expression.Lambda(memberInitFunc, paramExpr);
      } else {
        lambdaExpr = Expression.Lambda(delegateType, memberInitFunc, paramExpr);
      }
      return lambdaExpr;
    }

    #endregion

    #region Private fields

    private LambdaExpression _lambdaExpr;
    private DynamicTypeInfo _dynamicTypeInfo;


    #endregion
  }

}
