namespace FensaFen.Linq {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Linq.Expressions;
  using System.Diagnostics;
  using Core;

  /// <summary>
  /// Class to represent a PropertyPath that can be dynamically resolved as a Linq expression to support querying,
  /// sorting, filtering, and grouping.
  /// </summary>
  /// <seealso cref="FensaFen.Core.IProjectionSelector" />
  /// <seealso cref="FensaFen.Core.ISortSelector" />
  /// <seealso cref="FensaFen.Util.PropertyPath" />
  [DebuggerDisplay("{InstanceType} - {Description}: {ReturnType}")]
  public class MemberSelector : IHasLazyInstanceType {
    #region Private Fields

    /// <summary>
    /// Null until resolved; while null, the selector is described only by the queued member
    /// functions in _memberFuncs.
    /// </summary>
    private Type _instanceType;
    /// <summary>
    /// Resolved member chain, left to right; empty until InstanceType is known and Members is first
    /// read.
    /// </summary>
    private List<IMemberSignature> _members = new List<IMemberSignature>();
    /// <summary>
    /// Each function maps the type at its position in the chain to the members it adds there; run
    /// in order when the selector is resolved.
    /// </summary>
    private List<Func<Type, IEnumerable<IMemberSignature>>> _memberFuncs = new List<Func<Type, IEnumerable<IMemberSignature>>>();
    #endregion

    #region ctor and init

    /// <summary>
    /// Resolved at once: every segment of the path must exist on its instance type or the
    /// constructor throws.
    /// </summary>
    internal protected MemberSelector(Type instanceType, string propertyPath) {
      InstanceType = instanceType;
      Members = GetMembers(instanceType, propertyPath).ToList();
    }

    /// <summary>
    /// Resolution is deferred; the path is only checked against a type once InstanceType is set.
    /// </summary>
    internal protected MemberSelector(string propertyPath) {
      MemberFuncs.Add(t => GetMembers(t, propertyPath));
    }

    internal protected MemberSelector(Type instanceType, string methodName, IPredicateDescription predicate) {
      InstanceType = instanceType;
      Members.Add(new MethodSignature(instanceType, methodName, predicate));
    }

    internal protected MemberSelector(string methodName, IPredicateDescription predicate) {
      MemberFuncs.Add(t => new MethodSignature(t, methodName, predicate).Repeat(1).Cast<IMemberSignature>());
    }

    internal protected MemberSelector(Type instanceType, string methodName, IProjectionSelector projection) {
      InstanceType = instanceType;
      Members.Add(new MethodSignature(instanceType, methodName, projection));
    }

    internal protected MemberSelector(string methodName, IProjectionSelector projection) {
      MemberFuncs.Add(t => new MethodSignature(t, methodName, projection).Repeat(1).Cast<IMemberSignature>());
    }

    /// <summary>
    /// An unresolved source shares only its queued functions, a resolved one only its member list;
    /// each list is copied so later chaining on the copy does not alter the source.
    /// </summary>
    internal protected MemberSelector(MemberSelector selector) {
      if (selector.InstanceType == null) {
        MemberFuncs = selector.MemberFuncs.ToList();
        return;
      }
      InstanceType = selector.InstanceType;
      Members = selector.Members.ToList();
    }

    /// <summary>
    /// Clones this instance.
    /// This method is fairly uninteresting on its own since the <see cref="MemberSelector"/> type is immutable. It is primarily useful when subclassing an existing <see cref="MemberSelector"/> type.
    /// The purpose of subclassing a <see cref="MemberSelector"/> is to provide some custom functionality for a particular domain, and the <see cref="Clone"/> method here will insure that this custom functionality will be properly returned when chaining two instances.
    /// </summary>
    public virtual MemberSelector Clone() {
      // Subclasses must override this, because ChainSelector starts from a clone; chaining onto
      // the base type itself always throws.
      throw new NotSupportedException();
    }

    internal T ChainSelector<T>(T selector) where T : MemberSelector {
      // The cast yields null if a subclass's Clone returns a different type, and the next line
      // would then fail.
      T newSel = Clone() as T;
      // if unresolved selector, we need need to queue up the ability to chain on a newly added selector.
      if (InstanceType == null) {
        // Setting the chained selector's type inside the function lets its own queued functions
        // resolve against this selector's return type. Example: with "Order" then "Total", the
        // function receives Order's type and returns the Total member.
        newSel.MemberFuncs.Add(t => {
          selector.InstanceType = t;
          return selector.Members;
        });
      }
      else {
        if (selector.InstanceType == null) {
          // An unresolved chained selector adopts the return type of this path, so it resolves
          // immediately here.
          selector.InstanceType = ReturnType;
        }
        else if (ReturnType != selector.InstanceType) {
          throw new ArgumentException("Unable to chain this member because of type incompatibility.");
        }
        // Appends to the clone's copy of the list, so this instance is left unchanged.
        newSel.Members.AddRange(selector.Members);
      }
      return newSel;
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Gets the type that the instance members are found upon (See <see cref="Lambda"/>).
    /// </summary>
    public Type InstanceType {
      get {
        return _instanceType;
      }
      internal set {
        _instanceType = value;
        // Reading Members forces resolution immediately, so an invalid path throws when the type
        // is set rather than later when an expression is built.
        var _ = this.Members;

      }
    }

    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      InstanceType = instanceType;
    }

    /// <summary>
    /// Gets the type that this instance's lambda expression returns.
    /// </summary>
    public Type ReturnType {
      get {
        if (InstanceType == null) {
          return null;
        }
        else {
          // Last member's return type is the result of the whole chain; Members throws only if
          // InstanceType is null, which is handled above.
          return Members.Last().ReturnType;
        }
      }
    }

    /// <summary>
    /// An expression for a short textual description of this instance's path.
    /// </summary>
    /// <value>A string containing <see cref="FensaFen.Linq.MemberSelector.Members">Members</see> names with the type of each member in brackets and separated by periods (.)</value>
    public string Description {
      get {
        if (InstanceType == null) {
          return "{Not yet resolved}";
        }
        return this.Members.Select(m => m.Description).ToAggregateString(".");
      }
    }

    /// <summary>
    /// True if this selector is really a PropertyPath rather than a single property.
    /// </summary>
    public bool IsChainedSelector {
      // Reads the field, not Members, so this never triggers resolution and reports false for an
      // unresolved selector.
      get { return _members.Count > 1; }
    }
    #endregion

    #region Other public methods
    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString() {
      return ToLambdaExpression().ToString();
    }

    /// <summary>
    /// Provides a <see cref="T:System.Linq.Expressions.LambdaExpression"/> for this selector.
    /// <note> Note that if you wish to compose your returned expression with other expressions,
    /// you probably want to cache the parameter expression and use the result of
    /// <see cref="BuildMemberExpression"/> as your main expression rather than calling
    /// <see cref="ToLambdaExpression"/> multiple times which will have the side effect
    /// of creating multiple parameter expression instances which will generally result either in
    /// the expressions not being combinable or in a memory leak.</note>
    /// </summary>
    /// <param name="delegateType">The type of <see cref="Delegate"/> for which to produce a lambda expression.
    /// If <c>null</c> a lambda expression is produced for the most general <see cref="Delegate"/> type.</param>
    /// <returns>A <see cref="System.Linq.Expressions.LambdaExpression"/> for this selector.</returns>
    public virtual LambdaExpression ToLambdaExpression(Type delegateType = null) {
      // A new parameter is created on each call; expressions from separate calls do not share it.
      var parmExpr = Expression.Parameter(InstanceType, "t");
      var memberExpr = BuildMemberExpression(parmExpr);
      LambdaExpression lambdaExpr;
      if (delegateType == null) {
        lambdaExpr = Expression.Lambda(memberExpr, parmExpr);
      }
      else {
        lambdaExpr = Expression.Lambda(delegateType, memberExpr, parmExpr);
      }
      return lambdaExpr;
    }
    #endregion

    #region Private Methods and Properties

    internal List<IMemberSignature> Members {
      get {
        // Resolution happens once; after that the cached list is returned even if MemberFuncs
        // changes.
        if (_members.Count == 0) {
          if (InstanceType == null) {
            throw new InvalidOperationException("InstanceType must be set before this operation can be performed.");
          }
          var currType = InstanceType;
          foreach (var memberFunc in MemberFuncs) {
            var members = memberFunc.Invoke(currType);
            _members.AddRange(members);
            // ReturnType reads the last member added so far, so each function receives the type
            // produced by the previous one.
            currType = ReturnType;
          }
        }
        return _members;
      }
      private set { _members = value; }
    }

    private List<Func<Type, IEnumerable<IMemberSignature>>> MemberFuncs {
      get { return _memberFuncs; }
      set { _memberFuncs = value; }
    }

    /// <summary>
    /// Builds the member expression for this selector on the given parameter expression.
    /// </summary>
    /// <param name="parmExpr">The parameter expression representing the instance.</param>
    /// <returns>The member expression.</returns>
    public Expression BuildMemberExpression(ParameterExpression parmExpr) {
      // Throws if Members is empty. Each later member wraps the previous expression, e.g. "A.B"
      // builds t.A.B.
      var baseExpr = Members.First().BuildMemberExpression(parmExpr);
      foreach (var member in Members.Skip(1)) {
        baseExpr = member.BuildMemberExpression(baseExpr);
      }
      return baseExpr;
    }

    private IEnumerable<IMemberSignature> GetMembers(Type instanceType, string propertyPath) {
      // Segments ending in "()" become parameterless method calls; others are properties. Example:
      // "Orders.Count()" yields a property then a method.
      string[] parts = propertyPath.Split(new char[] { '.' });
      Type currInstanceType = instanceType;
      foreach (string part in parts) {
        IMemberSignature signature;
        if (part.EndsWith("()")) {
          string methodName = part.Substring(0, part.Length - 2);
          signature = new MethodSignature(currInstanceType, methodName);
        }
        else {
          signature = new PropertySignature(currInstanceType, part);
        }
        // Lazy iterator: each segment is looked up only as enumeration reaches it, and depends on
        // the previous segment's return type.
        yield return (signature);
        currInstanceType = signature.ReturnType;
      }
    }

    #endregion

    #region Nested types

    internal class PropertySignature : IMemberSignature {
      public PropertySignature(Type instanceType, string propertyName) {
        InstanceType = instanceType;
        PropertyName = propertyName;
        Property = FindProperty(InstanceType, PropertyName);
      }

      #region IMemberSignature Members

      public Type InstanceType { get; private set; }
      public string PropertyName { get; private set; }
      public PropertyInfo Property { get; private set; }

      public Type ReturnType {
        get { return Property.PropertyType; }
      }

      public string Description {
        get { return PropertyName; }
      }


      public Expression BuildMemberExpression(Expression baseExpr) {
        return Expression.Property(baseExpr, Property);
      }
      #endregion

      private PropertyInfo FindProperty(Type instanceType, string propertyName) {
        // Only public instance properties declared on the type itself are searched; inherited ones
        // are not found here.
        var mi = InstanceType.FindPropertyOrField(propertyName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public) as PropertyInfo;
        if (mi == null) {
          var msg = string.Format("Unable to locate property '{0}' on type '{1}'.", propertyName, instanceType);
          throw new Exception(msg);
        }
        return mi;
      }
    }

    #endregion

    #region MethodSignature class

    internal class MethodSignature : IMemberSignature {
      public MethodSignature(Type instanceType, string methodName) {
        InstanceType = instanceType;
        MethodName = methodName;
        Method = FindMethod();
      }

      public MethodSignature(Type instanceType, string methodName, IPredicateDescription predicate) {
        InstanceType = instanceType;
        MethodName = methodName;
        Predicate = predicate;
        Method = FindMethod();
      }

      public MethodSignature(Type instanceType, string methodName, IProjectionSelector projection) {
        InstanceType = instanceType;
        MethodName = methodName;
        Projection = projection;
        Method = FindMethod();
      }

      #region IMemberSignature Members

      public Type InstanceType { get; private set; }
      public string MethodName { get; private set; }
      public IPredicateDescription Predicate { get; private set; }
      public IProjectionSelector Projection { get; private set; }
      public MethodInfo Method { get; private set; }

      public Type ReturnType {
        get { return Method.ReturnType; }
      }

      public string Description {
        get {
          if (Predicate != null) {
            return MethodName + "(" + Predicate.ToString() + ")";
          }
          else if (Projection != null) {
            return MethodName + "(" + Projection.ToString() + ")";
          }
          else {
            return this.MethodName + "()";
          }
        }
      }


      #endregion

      #region Private method find / match code


      private MethodInfo FindMethod() {
        // A parameterless instance method on the type is preferred over any Enumerable extension.
        var mi = this.InstanceType.FindMethod(MethodName, new Type[0]);
        if (mi != null) return mi;
        // Fallback for collections: look for a static Enumerable method over the element type.
        var elementType = TypeFns.GetElementType(InstanceType);
        if (elementType != null) {
          if (Projection != null) {
            var projSelector = Projection as ProjectionSelector;
            if (projSelector != null) {
              // The projection is resolved against the element type so its lambda parameter
              // matches the collection element.
              projSelector.InstanceType = elementType;
            }
            else {
              ((AnonymousProjectionSelector)Projection).InstanceType = elementType;
            }
          }
          var mis = typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public);
          // Takes the first Enumerable overload that IsMatchingMethod accepts, so overload order
          // from reflection decides ties.
          mi = mis.Where(m => IsMatchingMethod(m, elementType)).FirstOrDefault();
          if (mi != null) {
            if (mi.IsGenericMethod) {
              // Two generic arguments means a selector overload such as Select, needing the source
              // and result types.
              if (Projection != null && mi.GetGenericArguments().Length == 2) {
                mi = mi.MakeGenericMethod(new Type[] { elementType, Projection.ProjectionType });
              }
              else {
                mi = mi.MakeGenericMethod(new Type[] { elementType });
              }
            }
            return mi;
          }
        }
        var msg = string.Format("Unable to locate method  '{0}' on type '{1}'.", MethodName, InstanceType);
        throw new Exception(msg);

      }

      private bool IsMatchingMethod(MethodInfo method, Type elementType) {
        if (method.Name != MethodName) {
          return false;
        }
        var pis = method.GetParameters();
        if (Projection != null) {
          if (pis.Length != 2) {
            return false;
          }
          var parmType = pis[1].ParameterType;
          // projection is second lambda
          if (parmType.IsGenericType && typeof(Func<,>) != parmType.GetGenericTypeDefinition()) {
            return false;
          }
          if (AggregateMethodNames.Contains(MethodName)) {
            // For aggregates the overload is chosen by return type, e.g. an int projection picks
            // the Sum overload for int.
            return this.Projection.ProjectionType.IsCompatibleWith(method.ReturnType);
          }
        }
        else {
          // the collection alone, or the collection and the predicate's lambda.
          if (pis.Length != (Predicate == null ? 1 : 2)) {
            return false;
          }
          if (Predicate == null) {
            if (!method.IsGenericMethod) {
              // Non-generic overloads must take exactly this element type, e.g. Sum over a
              // sequence of decimal.
              if (TypeFns.GetElementType(pis[0].ParameterType) != elementType) {
                return false;
              }
            }
          }
        }
        return true;
      }

      #endregion

      private static string[] AggregateMethodNames = new string[] { "Sum", "Average", "Min", "Max" };

      public Expression BuildMemberExpression(Expression baseExpr) {
        Expression predicateOrProjectionExpr = null;
        if (Predicate != null) {
          var lambdaExpr = Predicate.ToLambdaExpression();
          predicateOrProjectionExpr = lambdaExpr;
        }
        else if (Projection != null) {
          var lambdaExpr = Projection.ToLambdaExpression();
          if (AggregateMethodNames.Contains(Method.Name)) {
            if (Method.ReturnType != Projection.ProjectionType) {
              // The projection body is converted to the chosen method's return type so the lambda
              // matches the overload's delegate type.
              lambdaExpr = Expression.Lambda(Expression.Convert(lambdaExpr.Body, Method.ReturnType), lambdaExpr.Parameters);
            }
          }
          predicateOrProjectionExpr = lambdaExpr;
        }
        // Static methods are the Enumerable extensions, which take the collection as their first
        // argument.
        if (Method.IsStatic) {
          if (predicateOrProjectionExpr != null) {
            return Expression.Call(Method, baseExpr, predicateOrProjectionExpr);
          }
          else {
            return Expression.Call(Method, baseExpr);
          }
        }
        else {
          if (predicateOrProjectionExpr != null) {
            return Expression.Call(baseExpr, this.Method, predicateOrProjectionExpr);
          }
          else {
            return Expression.Call(baseExpr, this.Method);
          }
        }
      }

      #endregion

    }

    internal interface IMemberSignature {
      Type InstanceType { get; }
      Expression BuildMemberExpression(Expression baseExpr);
      Type ReturnType { get; }
      string Description { get; }
    }
  }
}
