/*
 * Describes a chain of member accesses, such as a property path or an Enumerable call with an
 * inner predicate or projection, and turns it into a LambdaExpression over an instance type. A
 * selector is either bound, with its members resolved by reflection when it is built, or unbound,
 * holding resolver functions that run when InstanceType is set. ReturnType, Description and the
 * expression builders read the resolved Members list. PropertySignature and MethodSignature each
 * resolve one segment against the previous segment's return type, and ChainSelector appends
 * further selectors.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System;
using FensaFen.Core;

namespace FensaFen.Linq {
  [DebuggerDisplay("{InstanceType} - {Description}: {ReturnType}")]
  public class MemberSelector : IHasLazyInstanceType {

    #region ctor

    /// <summary>
    /// Assigning InstanceType first finds no resolvers, so Members is still empty; the resolved
    /// path then replaces it.
    /// </summary>
    protected internal MemberSelector(Type instanceType, string propertyPath) {
      InstanceType = instanceType;
      Members = GetMembers(instanceType, propertyPath).ToList();
    }

    /// <summary>
    /// Nothing is resolved yet; the stored function parses the path against whatever type is
    /// supplied later.
    /// </summary>
    protected internal MemberSelector(string propertyPath) {
      MemberFuncs.Add((t) => GetMembers(t, propertyPath));
    }

    protected internal MemberSelector(Type instanceType, string methodName, IPredicateDescription predicate) {
      InstanceType = instanceType;
      Members.Add(new MethodSignature(instanceType, methodName, predicate));
    }

    protected internal MemberSelector(string methodName, IPredicateDescription predicate) {
      MemberFuncs.Add((t) => Enumerable.Repeat(new MethodSignature(t, methodName, predicate), 1).Cast<IMemberSignature>());
    }

    protected internal MemberSelector(Type instanceType, string methodName, IProjectionSelector projection) {
      InstanceType = instanceType;
      Members.Add(new MethodSignature(instanceType, methodName, projection));
    }

    protected internal MemberSelector(string methodName, IProjectionSelector projection) {
      MemberFuncs.Add((t) => Enumerable.Repeat(new MethodSignature(t, methodName, projection), 1).Cast<IMemberSignature>());
    }

    /// <summary>
    /// Copies resolvers for an unbound source and resolved members for a bound one; the list is
    /// new, so chaining on the copy leaves the source's list alone, though its entries are shared.
    /// </summary>
    protected internal MemberSelector(MemberSelector selector) {
      if (selector.InstanceType == null) {
        MemberFuncs = selector.MemberFuncs.ToList();
      } else {
        InstanceType = selector.InstanceType;
        Members = selector.Members.ToList();
      }
    }
    #endregion
    /// <summary>
    /// ChainSelector casts the clone to the caller's type, so subclasses such as ProjectionSelector
    /// override this to return their own type.
    /// </summary>
    public virtual MemberSelector Clone() {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Adds selector's members to a copy of this. If this is unbound, selector is bound later,
    /// inside the new resolver, to the type the path has reached; if bound, selector is bound now
    /// to ReturnType or must already match it. Either way the passed selector itself is changed.
    /// Example: Order-bound 'Customer' plus unbound 'Name' yields members Customer then Name.
    /// </summary>
    internal T ChainSelector<T>(T selector) where T : MemberSelector {
      var newSelector = this.Clone();
      if (this.InstanceType == null) {
        newSelector.MemberFuncs.Add(t => { selector.InstanceType = t; return selector.Members; });
      } else {
        if (selector.InstanceType == null) {
          selector.InstanceType = ReturnType;
        } else if (this.ReturnType != selector.InstanceType) {
          throw new ArgumentException("Unable to chain this member because of type incompatibility.");
        }
        newSelector.Members.AddRange(selector.Members);
      }
      return (T)newSelector;
    }

    #region Public Props
    public Type InstanceType {
      get { return _instanceType; }
      // Reading Members forces resolution the first time a type is set; since resolution runs only
      // while the list is empty, a later type change does not rebuild the members.
      internal set { _instanceType = value; var _ = Members; }
    }
    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      InstanceType = instanceType;
    }

    public Type ReturnType {
      get { return (InstanceType == null) ? null : Members.Last().ReturnType; }
    }

    public string Description {
      get { 
        // Unbound selectors show a placeholder instead of forcing resolution, which would throw.
        return (InstanceType == null) ? "{Not yet resolved}" : 
          Members.Select(m => m.Description).ToAggregateString("."); 
      }
    }

    public bool IsChainedSelector {
      // Reads the backing list directly, so an unbound selector reports false instead of throwing.
      get { return _members.Count > 1; }
    }

    public override string ToString() {
      return ToLambdaExpression().ToString();
    }
    #endregion

    /// <summary>
    /// The parameter is always named t; passing delegateType, e.g. Func&lt;Order, string&gt;, gives
    /// a lambda of that exact type. InstanceType must be set, since Expression.Parameter rejects a
    /// null type.
    /// </summary>
    public virtual LambdaExpression ToLambdaExpression(Type delegateType = null) {
      var parmExpr = Expression.Parameter(InstanceType, "t");
      var memberExpr = BuildMemberExpression(parmExpr);
      return delegateType == null ? Expression.Lambda(memberExpr, parmExpr) : Expression.Lambda(delegateType, memberExpr, parmExpr);
    }

    #region Internal and Private

    internal List<IMemberSignature> Members {
      get {
        // Each resolver gets the type reached so far, and the current type then moves to the last
        // added member's return type, so 'Customer' then 'Name' resolves Name against Customer's
        // type.
        if (_members.Count == 0) {
          if (InstanceType == null) {
            throw new InvalidOperationException("InstanceType must be set before this operation can be performed.");
          }
          Type instanceType = this.InstanceType;
          foreach (var memberFunc in MemberFuncs) {
            var members = memberFunc(instanceType);
            _members.AddRange(members);
            // ReturnType reads Members again; once the resolver has added members, that read
            // returns the list instead of restarting resolution.
            instanceType = ReturnType;
          }

        }
        return _members;
      }
      private set {
        _members = value;
      }
    }

    /// <summary>
    /// Resolvers of an unbound selector, in path order, each mapping the type reached so far to its
    /// segment's signatures.
    /// </summary>
    List<Func<Type, IEnumerable<IMemberSignature>>> MemberFuncs {
      get { return _memberFuncs; }
      set { _memberFuncs = value; }
    }

    public Expression BuildMemberExpression(ParameterExpression parmExpr) {
      // Each member wraps the previous expression, so members Customer then Name give
      // t.Customer.Name; an empty list makes First throw.
      Expression memberExpr = Members.First().BuildMemberExpression(parmExpr);
      foreach (var member in Members.Skip(1)) {
        memberExpr = member.BuildMemberExpression(memberExpr);
      }
      return memberExpr;
    }
    #endregion

    #region Local Vars
    private Type _instanceType;
    private List<IMemberSignature> _members = new List<IMemberSignature>();
    private List<Func<Type, IEnumerable<IMemberSignature>>> _memberFuncs = new List<Func<Type, IEnumerable<IMemberSignature>>>();
    #endregion

    #region GetMembers
    /// <summary>
    /// A chunk ending in '()' becomes a parameterless method, any other chunk a property; for
    /// 'Orders.Count()', Count is looked up on the type of Orders. The iterator is lazy, so lookups
    /// and their failures happen as the caller enumerates.
    /// </summary>
    private IEnumerable<IMemberSignature> GetMembers(Type instanceType, string propertyPath) {
      var chunks = propertyPath.Split('.');
      var partialType = instanceType;
      foreach (var chunk in chunks) {
        IMemberSignature memberSig; 
        if (chunk.EndsWith("()")) {
          var methodName = chunk.Substring(0, chunk.Length - 2);
          memberSig = new MethodSignature(partialType, methodName);
        } else {
          memberSig = new PropertySignature(partialType, chunk);
        }
        yield return memberSig;
        partialType = memberSig.ReturnType;
      }

    }
    #endregion

    #region IMemberSignature
    internal interface IMemberSignature {
      Type InstanceType { get; }
      Expression BuildMemberExpression(Expression baseExpr);
      Type ReturnType { get; }
      string Description { get; }
    }
    #endregion

    #region PropertySignature
    /// <summary>
    /// The lookup happens in the constructor, so an unknown name throws as soon as the segment is
    /// resolved.
    /// </summary>
    internal class PropertySignature : IMemberSignature {
      public PropertySignature(Type instanceType, string propertyName) {
        InstanceType = instanceType;
        PropertyName = propertyName;
        Property = FindProperty(InstanceType, PropertyName);
      }
      public Type InstanceType { get; private set; }
      public string PropertyName { get; private set; }
      public PropertyInfo Property { get; private set; }
      public Type ReturnType { get { return Property.PropertyType; } }
      public string Description { get { return PropertyName; } }

      public Expression BuildMemberExpression(Expression baseExpr) {
        return Expression.Property(baseExpr, Property);
      }

      private PropertyInfo FindProperty(Type instanceType, string propertyName) {
        // The flags ask for public instance members declared directly on the type; the result is
        // cast to PropertyInfo.
        var propInfo = (PropertyInfo)TypeFns.FindPropertyOrField(InstanceType, propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (propInfo == null) {
          var msg = string.Format("Unable to locate property '{0}' on type '{1}'.", propertyName, instanceType);
          throw new Exception(msg);
        }
        return propInfo;
      }
    }
    #endregion

    #region MethodSignature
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
      public Type InstanceType { get; private set; }
      public string MethodName { get; private set;  }
      public IPredicateDescription Predicate { get; private set; }
      public IProjectionSelector Projection { get; private set; }
      public MethodInfo Method { get; private set; }
      public Type ReturnType { get { return Method.ReturnType; } }
      public string Description { 
        get {
          if (Predicate != null) {
            return MethodName + "(" + Predicate.ToString() + ")";
          } else if (Projection != null) {
            return MethodName + "(" + Projection.ToString() + ")";
          } else {
            return MethodName + "()";
          }
        }
      }
      /// <summary>
      /// First tries a parameterless method on the type itself; failing that, when the type has an
      /// element type, takes the first public static Enumerable method IsMatchingMethod accepts.
      /// Anything else throws.
      /// </summary>
      private MethodInfo FindMethod() {
        MethodInfo method;
        // check if it is a method defined for the type
        method = InstanceType.FindMethod(MethodName, new Type[0]);
        if (method != null) return method;

        // then check if this is a method defined on some enumerable type for which this type is the element
        var elementType = TypeFns.GetElementType(InstanceType);
        if (elementType != null) {
          if (Projection != null) {
            // The inner projection is bound to the element type first, because matching and
            // closing the method read its ProjectionType.
            if (Projection is ProjectionSelector) {
              ((ProjectionSelector)Projection).InstanceType = elementType;
            } else {
              ((AnonymousProjectionSelector)Projection).InstanceType = elementType;
            }
          }
          
          var enumTypes = (from t in typeof(Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
                           where IsMatchingMethod(t, elementType)
                           select t).FirstOrDefault();
          if (enumTypes != null) {
            if (enumTypes.IsGenericMethod) {
              // Select<TSource,TResult> is closed over the element and projection types;
              // one-argument generics such as Sum<TSource> over the element type alone.
              if (Projection != null && enumTypes.GetGenericArguments().Length == 2) {
                enumTypes = enumTypes.MakeGenericMethod(new Type[] { elementType, Projection.ProjectionType });
              } else {
                enumTypes = enumTypes.MakeGenericMethod(new Type[] { elementType });
              }
            }
            return enumTypes;
          }
        }
        
        
        var msg = string.Format("Unable to locate method  '{0}' on type '{1}'.", MethodName, InstanceType);
        throw new Exception(msg);
      }

      private static string[] AggregateMethodNames = new string[] { "Sum", "Average", "Min", "Max" };

      /// <summary>
      /// The name must match. With a projection: two parameters, a generic second one must be
      /// Func&lt;,&gt;, and aggregates need a compatible return type. With a predicate, parameters
      /// are not checked. With neither, a non-generic overload must take a sequence of exactly the
      /// element type.
      /// </summary>
      private bool IsMatchingMethod(MethodInfo method, Type elementType) {
        if (method.Name != MethodName) return false;

        var parms = method.GetParameters();
        if (Projection != null) {
          if (parms.Length != 2) return false;
          var secondParmType = parms[1].ParameterType;
          if (secondParmType.IsGenericType && (typeof(Func<,>) != secondParmType.GetGenericTypeDefinition())) { return false; };
          if (AggregateMethodNames.Contains(MethodName)) {
            return Projection.ProjectionType.IsCompatibleWith(method.ReturnType);
          }
        } else if (Predicate == null && !method.IsGenericMethod) {
          if (TypeFns.GetElementType(parms[0].ParameterType) != elementType) return false;
        }
        return true;
      }

      public Expression BuildMemberExpression(Expression baseExpr) {
        Expression funcExpr = null;
        if (this.Predicate != null) {
          funcExpr = this.Predicate.ToLambdaExpression();
        } else if (this.Projection != null) {
          var expr = this.Projection.ToLambdaExpression();
          // An int projection passed to a Func<TSource, double> overload, for example, gets its
          // body converted to double.
          if (AggregateMethodNames.Contains(this.Method.Name)) {
            var retType = this.GetParameterType();
            if (retType != null && retType != this.Projection.ProjectionType) {
              expr = Expression.Lambda(Expression.Convert(expr.Body, retType), expr.Parameters);
            }
          }
          funcExpr = expr;
        }

        // Static Enumerable methods take the base expression as first argument; instance methods
        // are called on it.
        return (this.Method.IsStatic) ? (funcExpr != null) ? Expression.Call(this.Method, baseExpr, funcExpr)
                                                           : Expression.Call(this.Method, baseExpr) 
                                      : (funcExpr != null) ? Expression.Call(baseExpr, this.Method, funcExpr) 
                                                           : Expression.Call(baseExpr, this.Method);
      }

      /// <summary>
      /// Yields decimal for a second parameter of Func&lt;Order, decimal&gt;; null for any other
      /// parameter shape.
      /// </summary>
      private Type GetParameterType() {
        var methodParms = this.Method.GetParameters();
        if (methodParms.Count() != 2) return null;
        var secondParmType = methodParms[1].ParameterType;
        if (!secondParmType.IsGenericType) return null;
        if (typeof(Func<,>) != secondParmType.GetGenericTypeDefinition()) return null;
        var genericArgs = secondParmType.GetGenericArguments();
        var retType = genericArgs[1];
        return retType;
      }

    }
    #endregion
    
  }
}
