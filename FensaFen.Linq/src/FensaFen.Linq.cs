/*
 * Builds LINQ expression-tree predicates from serializable filter descriptions. A
 * PredicateDescription pairs a MemberSelector with a FilterOperator and a value. It checks and
 * coerces that value once the instance type is known, and turns it into a lambda over a parameter
 * named "t". CompositePredicateDescription joins descriptions with And, Or or Not by calling Build
 * on each part with one shared parameter, so every part must describe the same instance type. The
 * instance type may arrive late through IHasLazyInstanceType, and validation waits until then.
 * FilterOperatorExtensions maps operators to expression node types and string methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime;
using System.Runtime.Serialization;
using System.Text;

using FensaFen.Core;


namespace FensaFen.Linq {
  /// <summary>
  /// A single filter condition: a member to read, an operator, a comparison value and a case flag.
  /// Setting FilterOperator or Value revalidates at once, but setting IgnoreCase does not.
  /// </summary>
  [Serializable]
  [DataContract]
  public class PredicateDescription : IPredicateDescription, IPredicateExpressionBuilder, IHasLazyInstanceType {

    /// <summary>
    /// Each constructor builds or takes a member selector and then calls Initialize, which
    /// validates. Overloads without a Type leave InstanceType null, so their checks wait until
    /// SetInstanceType supplies one.
    /// </summary>
    public PredicateDescription(Type instanceType, string propertyPath, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(instanceType, propertyPath);
      Initialize(filterOp, value, ignoreCase);
    }

    public PredicateDescription(string propertyPath, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(propertyPath);
      Initialize(filterOp, value, ignoreCase);
    }

    /// <summary>
    /// The projection is stored directly as the member selector rather than wrapped in a new
    /// MemberSelector.
    /// </summary>
    public PredicateDescription(ProjectionSelector projectionSelector, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = projectionSelector;
      Initialize(filterOp, value, ignoreCase);
    }

    /// <summary>
    /// Method-call forms pass a nested predicate or projection to the MemberSelector, which works
    /// out the member's return type from the method.
    /// </summary>
    public PredicateDescription(Type instanceType, string methodName, IPredicateDescription predicate, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(instanceType, methodName, predicate);
      Initialize(filterOp, value, ignoreCase);
    }

    public PredicateDescription(string methodName, IPredicateDescription predicate, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(methodName, predicate);
      Initialize(filterOp, value, ignoreCase);
    }

    public PredicateDescription(Type instanceType, string methodName, IProjectionSelector projection, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(instanceType, methodName, projection);
      Initialize(filterOp, value, ignoreCase);
    }

    public PredicateDescription(string methodName, IProjectionSelector projection, FilterOperator filterOp, Object value, bool ignoreCase = true) {
      _memberSelector = new MemberSelector(methodName, projection);
      Initialize(filterOp, value, ignoreCase);
    }

    /// <summary>
    /// Copies references, not objects: the copy shares the same MemberSelector and value, so
    /// setting InstanceType on one also changes the other. Validate is not called here.
    /// </summary>
    public PredicateDescription(PredicateDescription predicateDescription) {
      _memberSelector = predicateDescription._memberSelector;
      _value = predicateDescription._value;
      _filterOp = predicateDescription._filterOp;
      _ignoreCase = predicateDescription._ignoreCase;

    }

    /// <summary>
    /// A MemberSelector value compares one member against another member of the same instance, so
    /// it gets this description's instance type.
    /// </summary>
    private void Initialize(FilterOperator filterOp, Object value, bool ignoreCase) {
      _value = value;
      _filterOp = filterOp;
      _ignoreCase = ignoreCase;
      if (InstanceType != null && _value is MemberSelector) {
        ((MemberSelector)_value).InstanceType = InstanceType;
      }
      Validate();
    }

    /// <summary>
    /// InstanceType is read from the member selector rather than stored separately. The setter also
    /// retypes a MemberSelector value and then runs the validation that was deferred.
    /// </summary>
    public Type InstanceType {
      get {
        return MemberSelector.InstanceType;
      }
      internal set {
        MemberSelector.InstanceType = value;
        if (Value is MemberSelector) {
          ((MemberSelector)Value).InstanceType = value;

        }
        Validate();
      }

    }

    /// <summary>
    /// Used by a composite to spread one type to all its parts, and by Validate to type a nested
    /// Any/All predicate.
    /// </summary>
    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      InstanceType = instanceType;
    }

    public MemberSelector MemberSelector {
      get {
        return _memberSelector; 
      }
    }
    
    public FilterOperator FilterOperator {
      get { return _filterOp; }
      set { _filterOp = value; Validate(); }
    }

    public Object Value {
      get { return _value; }
      set { _value = value; Validate(); }
    }
    public bool IgnoreCase {
      get { return _ignoreCase; }
      set { _ignoreCase = value; }
    }

    /// <summary>
    /// Checks the operator and value against the member's return type and may replace _value with a
    /// converted copy. It throws instead of returning a result.
    /// </summary>
    private void Validate() {
      // if the entityType has not yet been set then we can't really validate anything
      if (InstanceType == null) return;

      Type returnType = MemberSelector.ReturnType;
      
      if (this.FilterOperator.IsStringOperator() && returnType != typeof(String)) {
        throw new InvalidOperationException("This operator can only operate on properties of type 'string'");
      }
      // The value must implement IList<T> for exactly the member's return type. Each element must
      // also be assignable to that type; a null element only to a Nullable<T> type.
      if (FilterOperator == FilterOperator.InList) {
        // Example: for an int member the value must implement IList<int>, so a List<int> or an
        // int[] passes, but a List<long> does not.
        Type listType = typeof(IList<>).MakeGenericType(returnType);
        if (!listType.IsAssignableFrom(Value.GetType())) {
          throw new ArgumentException("Invalid values for InList operation - Value must be of type: " + listType.ToString());
        }
        var objs = ((System.Collections.IEnumerable)Value).Cast<Object>();
        // Each element must match: a null element passes only when the return type is nullable,
        // and every other element's runtime type must be assignable to the return type.
        if (!objs.All(o => o == null ? returnType.IsNullableType() : returnType.IsAssignableFrom(o.GetType())))
          throw new ArgumentException("Invalid values for InList operation - not all values of type: " + returnType.ToString());
      } else if ((FilterOperator == FilterOperator.Any) || (FilterOperator == FilterOperator.All)) {
        // Any and All need a collection member, so its element type must be found. A null value is
        // allowed for Any and means "has any elements".
        Type eltType = TypeFns.GetElementType(returnType);
        if (eltType == null) {
          throw new ArgumentException("Invalid values for 'Any' or All operation - PropertyType must be IEnumerable");
        }

        if (Value == null) {
          if (FilterOperator == FilterOperator.All) {
            throw new ArgumentException("Invalid IPredicateDescription parameter for 'All' operation - must be non-null");
          } 
        } else {
          IPredicateDescription predicateDescription = Value as IPredicateDescription;
          if (predicateDescription == null)
            throw new ArgumentException("Invalid values for 'Any' or 'All' operation - Value must be of type: IPredicateDescription");
          // A nested predicate built without a type takes the collection's element type before the
          // compatibility check.
          if (predicateDescription.InstanceType == null && predicateDescription is IHasLazyInstanceType)
            ((IHasLazyInstanceType)predicateDescription).SetInstanceType(eltType);
          if (!predicateDescription.InstanceType.IsCompatibleWith(eltType))
            throw new ArgumentException("Invalid values for 'Any' or 'All' operation - PredicateDescription is not compatible with the rest of the expression");
        }
      } else {
        // A member-to-member comparison keeps its MemberSelector, and a null value is handled
        // later by BuildNullCompareExpression.
        if (Value == null || Value is MemberSelector) return;
        CoerceValueIfPossible(returnType);
      }

    }

    /// <summary>
    /// Replaces a value whose type does not match with one converted through IConvertible under the
    /// invariant culture. Example: "42" for an int member becomes 42. Any failure, including a
    /// value that is not IConvertible, is rethrown as InvalidCastException naming the value and the
    /// type.
    /// </summary>
    private void CoerceValueIfPossible(Type returnType) {
      try {
        if (!Value.GetType().IsCompatibleWith(returnType)) {
          IConvertible cvalue = Value as IConvertible;
          _value = cvalue.ToType(returnType, System.Globalization.CultureInfo.InvariantCulture);
        }
      } catch {
        string str = String.Format("Unable to convert '{0}' to type '{1}'", Value, returnType);
        throw new InvalidCastException(str);
      }
    }

    /// <summary>
    /// Needs InstanceType to be set, because the parameter "t" is typed by it.
    /// </summary>
    public LambdaExpression ToLambdaExpression() {

			ParameterExpression paramExpr = Expression.Parameter(InstanceType, "t");
      Expression bodyExpr = ((IPredicateExpressionBuilder)this).Build(paramExpr);
      LambdaExpression lambdaExpr = Expression.Lambda(bodyExpr, paramExpr);
			return lambdaExpr;
		}

		/// <summary>
		/// Picks a builder by operator. The comparison operators come first, split by null value
		/// and string type. InList, Any and All come next, and any other operator falls through to
		/// the string-method builder.
		/// </summary>
		Expression IPredicateExpressionBuilder.Build(ParameterExpression paramExpr) {
			Type returnType = MemberSelector.ReturnType;
			Expression memberExpr = MemberSelector.BuildMemberExpression(paramExpr);

			Expression finalExpr;

			if (_filterOp.IsExpressionOperator()) {
        if (Value == null) {
          finalExpr = BuildNullCompareExpression(returnType, memberExpr, paramExpr);
				} else {
					if (returnType != typeof(string)) {
            finalExpr = BuildBinaryFilterExpression(returnType, memberExpr, paramExpr);
					} else {
            finalExpr = BuildStringCompareExpression(returnType, memberExpr, paramExpr);
					}
				}
			} else if (_filterOp == FilterOperator.InList) {
        finalExpr = BuildInListExpression(returnType, memberExpr);
			} else if (_filterOp == FilterOperator.Any) {
        finalExpr = BuildAnyExpression(returnType, memberExpr);
			} else if (_filterOp == FilterOperator.All) {
        finalExpr = BuildAllExpression(returnType, memberExpr);
			} else {
        finalExpr = BuildStringExpression(returnType, memberExpr, paramExpr);
			}
			return finalExpr;
		}

		/// <summary>
		/// The member is boxed to object so that even value-type members can be compared with null.
		/// For ordering, null counts as the smallest value: "&gt; null" means not null, "&gt;=
		/// null" is always true, "&lt; null" is always false, and "&lt;= null" means is null.
		/// </summary>
		private Expression BuildNullCompareExpression(Type returnType, Expression memberExpr, ParameterExpression paramExpr) {
			ExpressionType expType = _filterOp.ToExpressionType();
			ConstantExpression nullExpr = Expression.Constant(null);
      var memberExprAsObject = Expression.Convert(memberExpr, typeof(object));
			Expression finalExpr = null;
			if (expType == ExpressionType.Equal || expType == ExpressionType.NotEqual) {
				// can only handle '==' and '!=' as binary expression bodies.
				finalExpr = Expression.MakeBinary(expType, memberExprAsObject, nullExpr);
			} else if (expType == ExpressionType.GreaterThan) {
				finalExpr = Expression.MakeBinary(ExpressionType.NotEqual, memberExprAsObject, nullExpr);
			} else if (expType == ExpressionType.GreaterThanOrEqual) {
				finalExpr = Expression.Constant(true);
			} else if (expType == ExpressionType.LessThan) {
				finalExpr = Expression.Constant(false);
			} else if (expType == ExpressionType.LessThanOrEqual) {
				finalExpr = Expression.MakeBinary(ExpressionType.Equal, memberExprAsObject, nullExpr);
			}
			return finalExpr;
		}

		/// <summary>
		/// The value is converted to the member's type, so an int constant against an int? member
		/// becomes Convert(5, int?). The operands of MakeBinary then have matching types.
		/// </summary>
		private Expression BuildBinaryFilterExpression(Type returnType, Expression memberExpr, ParameterExpression paramExpr) {
			ExpressionType expType = _filterOp.ToExpressionType();
			Expression valueExpr = GetValueExpression(Value, paramExpr);
			Expression finalExpr;
			UnaryExpression convertValueExpr = Expression.Convert(valueExpr, returnType);
			finalExpr = Expression.MakeBinary(expType, memberExpr, convertValueExpr);
			return finalExpr;
		}

    /// <summary>
    /// Strings have no ordering operators in expression trees, so the comparison becomes
    /// CompareTo(...) against 0. Example: Name &gt; "M" with ignoreCase builds
    /// t.Name.ToLower().CompareTo("m") &gt; 0.
    /// </summary>
    private Expression BuildStringCompareExpression(Type returnType, Expression memberExpr, ParameterExpression paramExpr) {
			Expression valueExpr = GetValueExpression(Value, paramExpr);
			ExpressionType expType = _filterOp.ToExpressionType();
			Expression finalExpr;
			UnaryExpression convertValueExpr = Expression.Convert(valueExpr, returnType);

			MethodInfo callCompareToMethod = TypeFns.GetMethodByExample<String, int>(s => s.CompareTo("A"));

			Expression methodExpr;

			if (_ignoreCase) {
				MethodInfo callToLower = TypeFns.GetMethodByExample<String, String>(s => s.ToLower());
				MethodCallExpression memberExprToLower = Expression.Call(memberExpr, callToLower);
				MethodCallExpression convertValueToLower = Expression.Call(convertValueExpr, callToLower);
				methodExpr = Expression.Call(memberExprToLower, callCompareToMethod, convertValueToLower);
			} else {
				methodExpr = Expression.Call(memberExpr, callCompareToMethod, convertValueExpr);
			}

			finalExpr = Expression.MakeBinary(expType, methodExpr, Expression.Constant(0));
			return finalExpr;
		}

    /// <summary>
    /// Builds Enumerable.Contains(value, t.Member) from the example call's method, taken for
    /// returnType. The list is embedded as a constant, so the expression holds the list object
    /// itself.
    /// </summary>
    private Expression BuildInListExpression(Type returnType, Expression memberExpr) {
			ConstantExpression valueExpr = Expression.Constant(Value);

      MethodInfo containsMethodInfo = TypeFns.GetMethodByExample<IEnumerable<String>, bool>(s => s.Contains(""), returnType);
      if (containsMethodInfo == null) {
        throw new Exception("Internal exception - unable to build LINQ Contains clause for PredicateDescription");
      }
      
      MethodCallExpression finalExpr = Expression.Call(containsMethodInfo,  valueExpr , memberExpr);
			return finalExpr;
		}

    /// <summary>
    /// With a nested predicate this builds Enumerable.Any(t.Collection, innerLambda). The inner
    /// lambda comes from the nested description's own ToLambdaExpression, with its own "t"
    /// parameter typed as the element type.
    /// </summary>
    private Expression BuildAnyExpression(Type returnType, Expression memberExpr) {
      Expression finalExpr;

      Type eltType = TypeFns.GetElementType(returnType);
      IPredicateDescription pd = (IPredicateDescription) this.Value;
      if (pd != null) {

         //Example: Enumerable.Any<string>(s.StringList, s => s.StartsWith("AL"))
        MethodInfo anyMethodInfo = TypeFns.GetMethodByExample<IEnumerable<String>, bool>(s => s.Any(s1 => s1.Any()), eltType);
        if (anyMethodInfo == null) {
          throw new Exception("Internal exception - unable to build LINQ Any clause for PredicateDescription");
        }

        finalExpr = Expression.Call(anyMethodInfo, memberExpr, pd.ToLambdaExpression());

        
      } else {

        // Any (in the Nullable case)
        MethodInfo anyMethodInfo = TypeFns.GetMethodByExample<IEnumerable<String>, bool>(s => s.Any(), eltType);
        if (anyMethodInfo == null) {
          throw new Exception("Internal exception - unable to build LINQ Contains clause for PredicateDescription");
        }

        finalExpr = Expression.Call(anyMethodInfo, memberExpr);
      }
			return finalExpr;
		}

    /// <summary>
    /// Always needs a nested predicate; Validate rejects a null value for All once the instance
    /// type is known.
    /// </summary>
    private Expression BuildAllExpression(Type returnType, Expression memberExpr) {
      Expression finalExpr;

      Type eltType = TypeFns.GetElementType(returnType);
      IPredicateDescription pd = (IPredicateDescription)this.Value;
      
      // Enumerable.All<string>(s.StringList, s => s.StartsWith("AL"))
      MethodInfo allMethodInfo = TypeFns.GetMethodByExample<IEnumerable<String>, bool>(s => s.All(s1 => s1.Any()), eltType);
      if (allMethodInfo == null) {
        throw new Exception("Internal exception - unable to build LINQ All clause for PredicateDescription");
      }
      
      finalExpr = Expression.Call(allMethodInfo, memberExpr, pd.ToLambdaExpression());

			return finalExpr;
		}

    /// <summary>
    /// Calls StartsWith, EndsWith or Contains on the member. With ignoreCase both the member and
    /// the value are lowercased first, so "AL" matches "alpha".
    /// </summary>
    private Expression BuildStringExpression(Type returnType, Expression memberExpr, ParameterExpression paramExpr) {
			Expression valueExpr = GetValueExpression(Value, paramExpr);
			Expression finalExpr;
			UnaryExpression convertValueExpr = Expression.Convert(valueExpr, returnType);

			MethodInfo mi = _filterOp.ToStringMethodInfo();

			if (_ignoreCase) {
				MethodInfo callToLower = TypeFns.GetMethodByExample<String, String>(s => s.ToLower());
				MethodCallExpression memberExprToLower = Expression.Call(memberExpr, callToLower);
				MethodCallExpression convertValueToLower = Expression.Call(convertValueExpr, callToLower);
				finalExpr = Expression.Call(memberExprToLower, mi, convertValueToLower);
			} else {
				finalExpr = Expression.Call(memberExpr, mi, convertValueExpr);
			}

			return finalExpr;
		}

		/// <summary>
		/// A projection value is built against the same parameter as the member, which gives
		/// comparisons such as t.Price &gt; t.Cost. Anything else becomes a constant.
		/// </summary>
		private Expression GetValueExpression(Object value, ParameterExpression paramExpr) {
			Expression valueExpr;
			if (value is IProjectionSelector) {
        valueExpr = (value as ProjectionSelector).BuildMemberExpression(paramExpr);
      } else {
        valueExpr = Expression.Constant(value);
      }
      return valueExpr;
		}

    /// <summary>
    /// Shows the built lambda text, or a placeholder while the instance type is still unknown,
    /// because a lambda cannot be built without it.
    /// </summary>
    public override string ToString() {
      if (InstanceType == null) {
        return "[Not yet resolved]";
      } else {
        return ToLambdaExpression().ToString();  
      }
      
    }

    /// <summary>
    /// Depending on the operator, _value holds a constant, a list, a MemberSelector or a nested
    /// IPredicateDescription.
    /// </summary>
    private MemberSelector _memberSelector;
    private FilterOperator _filterOp;
    private Object _value;
    private bool _ignoreCase;
  }

  /// <summary>
  /// A binary node joining two descriptions. _second is null for Not, and for the last link of a
  /// chain built from a sequence.
  /// </summary>
  [Serializable]
  [DataContract]
  public class CompositePredicateDescription : IPredicateDescription, IPredicateExpressionBuilder, IHasLazyInstanceType {

    internal CompositePredicateDescription(PredicateDescriptionOperator op, IPredicateDescription first, IPredicateDescription second) {
      _operator = op;
      _first = first;
      _second = second;
    }

    /// <summary>
    /// Builds a right-leaning chain: [a, b, c] becomes (a, (b, (c, null))). An empty sequence
    /// throws; a single item leaves _second null, so Build returns that item's expression alone.
    /// </summary>
    internal CompositePredicateDescription(PredicateDescriptionOperator op, IEnumerable<IPredicateDescription> predicateDescriptions) {

      if (!predicateDescriptions.Any()) throw new ArgumentException("This method requires at least 1 predicate description", "predicateDescriptions");

      _operator = op;
      _first = predicateDescriptions.First();
      var rest = predicateDescriptions.Skip(1);
      if (rest.Any()) {
        _second = new CompositePredicateDescription(op, rest);
      }
    }

    /// <summary>
    /// The type comes from First. Reading it also pushes that type into an untyped Second, so
    /// reading the property can change Second.
    /// </summary>
    public Type InstanceType {
      get {
        Type type = First.InstanceType;
        if (type == null) return null;
        if ((Second != null) && Second.InstanceType == null) {
          ((IHasLazyInstanceType)Second).SetInstanceType(type);
        }
        return type;
      }
    }

    /// <summary>
    /// Both parts must implement IHasLazyInstanceType, or the casts throw.
    /// </summary>
    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      ((IHasLazyInstanceType)First).SetInstanceType(instanceType);
      if (Second != null) ((IHasLazyInstanceType)Second).SetInstanceType(instanceType);
    }


    public LambdaExpression ToLambdaExpression() {

      ParameterExpression paramExpr = Expression.Parameter(InstanceType, "t");
      Expression bodyExpr = ((IPredicateExpressionBuilder)this).Build(paramExpr);
      LambdaExpression lambdaExpr = Expression.Lambda(bodyExpr, paramExpr);
      return lambdaExpr;
    }

    /// <summary>
    /// All parts share parmExpr, so the result is one lambda body over a single "t". Not negates
    /// only First and ignores Second. With two parts, And gives a short-circuit AndAlso and every
    /// other operator gives OrElse.
    /// </summary>
    Expression IPredicateExpressionBuilder.Build(ParameterExpression parmExpr) {
      Expression finalExpr;

      IPredicateExpressionBuilder first = (IPredicateExpressionBuilder)First;


      if (_operator == PredicateDescriptionOperator.Not) {
        Expression firstExpr = first.Build(parmExpr);
        finalExpr = Expression.Not(firstExpr);
      } else if (_first != null && _second != null) {
        Expression firstExpr = first.Build(parmExpr);
        IPredicateExpressionBuilder second = (IPredicateExpressionBuilder)Second;
        Expression secondExpr = second.Build(parmExpr);

        if (_operator == PredicateDescriptionOperator.And) {
          finalExpr = Expression.AndAlso(firstExpr, secondExpr);
        } else {
          finalExpr = Expression.OrElse(firstExpr, secondExpr);
        }

      } else {
        // A one-item chain from the sequence constructor has no second part, so it passes the
        // first expression through unchanged.
        finalExpr = first.Build(parmExpr);
      }
      return finalExpr;
    }

		private IPredicateDescription First {
			get { return _first; }
		}

    private IPredicateDescription Second {
			get { return _second; }
		}

    private PredicateDescriptionOperator _operator;
    private IPredicateDescription _first;
    private IPredicateDescription _second;
  }

  /// <summary>
  /// Operator helpers used by PredicateDescription to choose builders and expression node types.
  /// </summary>
  internal static class FilterOperatorExtensions {
    /// <summary>
    /// Returns null for any operator other than StartsWith, EndsWith or Contains.
    /// </summary>
    public static MethodInfo ToStringMethodInfo(this FilterOperator op) {
      MethodInfo mi = null;

      if (op == FilterOperator.StartsWith) {
        mi = TypeFns.GetMethodByExample<String, bool>(s => s.StartsWith(""));
      } else if (op == FilterOperator.EndsWith) {
        mi = TypeFns.GetMethodByExample<String, bool>(s => s.EndsWith(""));
      } else if (op == FilterOperator.Contains) {
        mi = TypeFns.GetMethodByExample<String, bool>(s => s.Contains(""));
      }

      return mi;
    }

    /// <summary>
    /// These six operators take the BuildNullCompare, BuildBinaryFilter or BuildStringCompare path
    /// in Build.
    /// </summary>
    public static bool IsExpressionOperator(this FilterOperator op) {
      return (op == FilterOperator.IsEqualTo ||
          op == FilterOperator.IsNotEqualTo ||
          op == FilterOperator.IsGreaterThan ||
          op == FilterOperator.IsGreaterThanOrEqualTo ||
          op == FilterOperator.IsLessThan ||
          op == FilterOperator.IsLessThanOrEqualTo);
    }

    /// <summary>
    /// Validate uses this set to insist on a string return type.
    /// </summary>
    public static bool IsStringOperator(this FilterOperator op) {
      return (op == FilterOperator.StartsWith ||
          op == FilterOperator.EndsWith ||
          op == FilterOperator.Contains);
    }

    /// <summary>
    /// Only the six comparison operators map to a node type; any other operator throws
    /// InvalidCastException.
    /// </summary>
    public static ExpressionType ToExpressionType(this FilterOperator op) {
      if (op == FilterOperator.IsEqualTo) {
        return ExpressionType.Equal;
      } else if (op == FilterOperator.IsNotEqualTo) {
        return ExpressionType.NotEqual;
      } else if (op == FilterOperator.IsGreaterThan) {
        return ExpressionType.GreaterThan;
      } else if (op == FilterOperator.IsGreaterThanOrEqualTo) {
        return ExpressionType.GreaterThanOrEqual;
      } else if (op == FilterOperator.IsLessThan) {
        return ExpressionType.LessThan;
      } else if (op == FilterOperator.IsLessThanOrEqualTo) {
        return ExpressionType.LessThanOrEqual;
      } else {
        throw new InvalidCastException();
      }
    }
  }

}
