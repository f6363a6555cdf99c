/*
 * Builds LINQ predicate expression trees from descriptions of property filters, and describes
 * chained property sort orders. A PredicateDescription holds a property selector, a filter
 * operator, a value and a case flag. It checks that the operator suits the property type and
 * converts the value to that type when it is built and whenever the selector or value changes.
 * And/Or join two descriptions of the same instance type into a CompositePredicateDescription.
 * ToLambdaExpression makes one parameter named "t" and has the root builder build a body against
 * it, so every leaf of a composite refers to that same parameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Base for all predicate descriptions. A subclass must also implement IPredicateBuilder, because
  /// ToLambdaExpression casts this to it.
  /// </summary>
  public abstract class BasePredicateDescription : FensaFen.Core.IPredicateDescription {

    public abstract Type InstanceType { get;  }

    /// <summary>
    /// Expression.Lambda infers the delegate type from the parameter and body types, so a boolean
    /// body over an Order parameter gives a Func&lt;Order, bool&gt; lambda.
    /// </summary>
    public LambdaExpression ToLambdaExpression() {
      var paramExpr = Expression.Parameter(InstanceType, "t");
      var bodyExpr = ((IPredicateBuilder) this).Build(paramExpr);
      var lambdaExpr = Expression.Lambda(bodyExpr, paramExpr);
      return lambdaExpr;
    }

    /// <summary>
    /// T must equal InstanceType exactly; a base type or interface of it is rejected. That keeps
    /// the cast below valid.
    /// </summary>
    public Expression<Func<T, bool>> ToPredicate<T>() {
      if (InstanceType != typeof(T)) {
        throw new Exception("T must be " + InstanceType);
      }
      return (Expression<Func<T, bool>>)this.ToLambdaExpression();
    }

    /// <summary>
    /// Rebuilds the whole tree on each call, so the text always reflects the current property,
    /// operator and value.
    /// </summary>
    public override string ToString() {
      return ToLambdaExpression().ToString();
    }

    /// <summary>
    /// The new composite keeps references to this and other; later changes to either leaf show up
    /// when the composite is built.
    /// </summary>
    public CompositePredicateDescription And(FensaFen.Core.IPredicateDescription other) {
      if (other.InstanceType != InstanceType) {
        throw new Exception("PredicateDescriptions can only be combined if their InstanceTypes are the same");
      }
      var newCpd = new CompositePredicateDescription(
          PredicateDescriptionOperator.And, this, other);

      return newCpd;
    }
    
    public CompositePredicateDescription Or(FensaFen.Core.IPredicateDescription other) {
      if (other.InstanceType != InstanceType) {
        throw new Exception("PredicateDescriptions can only be combined if their InstanceTypes are the same");
      }
      var newCpd = new CompositePredicateDescription(PredicateDescriptionOperator.Or, this, other);

      return newCpd;
    }
    
  }

  public class PredicateDescription : BasePredicateDescription, IPredicateBuilder, FensaFen.Core.IPredicateDescription {

    /// <summary>
    /// The selector must be set first, since both validations read its PropertyType. ValidateValue
    /// may replace the value with a converted copy.
    /// </summary>
    public PredicateDescription(Type instanceType, string propertyName, FilterOperator filterOp, object value, bool ignoreCase = true) {
      _propertySelector = new PropertySelector(instanceType, propertyName);
      _value = value;
      _filterOp = filterOp;
      _ignoreCase = ignoreCase;
      ValidateFilterOp();
      ValidateValue();
    }

    public override Type InstanceType {
      get { return this.PropertySelector.InstanceType; }
    }

    public PropertySelector PropertySelector {
      get {
        return _propertySelector;
      }
      // Assigning a new selector rechecks the operator and value against the new property type, so
      // this may throw or convert Value.
      set {
        _propertySelector = value;
        ValidateFilterOp();
        ValidateValue();
      }
    }

    public string PropertyName {
      get {
        return this.PropertySelector.PropertyName;
      }
      set {
        // Keeps the current InstanceType and swaps the selector through the setter above, which
        // runs the validations.
        this.PropertySelector = new PropertySelector(InstanceType, value);
      }
    }

    public FilterOperator FilterOperator {
      get {
        return _filterOp;
      }
      set {
        _filterOp = value;
      }
    }

    public object Value {
      get {
        return _value;
      }
      set {
        _value = value;
        ValidateValue();
      }
    }

    public bool IgnoreCase {
      get {
        return _ignoreCase;
      }
      set {
        _ignoreCase = value;
      }
    }

    private void ValidateValue() {
      Type propType = this.PropertySelector.PropertyType;
      // A null value returns early only when the property can hold null (a reference type or
      // Nullable<T>); otherwise it goes on to the checks below.
      if (Value == null) {
        if (!(propType.IsValueType && !FensaFen.Core.TypeFns.IsNullableType(propType))) {
          return;
        }
      }
      if (this.FilterOperator == FilterOperator.InList) {
        // For InList, Value must implement IList<propType> and every item must have exactly
        // propType (or its underlying type for Nullable<T>). Subtypes are rejected, and null items
        // are accepted only for Nullable<T> properties.
        Type listType = typeof(IList<>).MakeGenericType(propType);
        Type itemType = Nullable.GetUnderlyingType(propType) ?? propType;
        if (!listType.IsAssignableFrom(Value.GetType())) {
          throw new ArgumentException("Invalid values for InList operation - Value must be of type: " + listType.ToString());
        }
        var items = ((System.Collections.IEnumerable)Value).Cast<Object>();
        // For an int? property, itemType is int: a null item passes because itemType differs from
        // propType, and a boxed 5 passes because it boxes as int. For an int property, a null item
        // fails.
        if (!items.All(o => o == null ? itemType != propType : o.GetType() == itemType)) {
          throw new ArgumentException("Invalid values for InList operation - not all values of type: " + propType.ToString());
        }
      } else {
        // A value that is not compatible with the property type goes through IConvertible with the
        // invariant culture; for an int property the string "42" becomes 42. Any failure,
        // including a value that is not IConvertible, becomes an InvalidCastException naming the
        // value and the type.
        try {
          if (!Value.GetType().IsCompatibleWith(propType)) {
            IConvertible ic = Value as IConvertible;
            _value = ic.ToType(propType, System.Globalization.CultureInfo.InvariantCulture);
          }
        } catch {
          string msg = string.Format("Unable to convert '{0}' to type '{1}'", Value, propType);
          throw new System.InvalidCastException(msg);
        }
      }
    }

    private void ValidateFilterOp() {
      Type propType = this.PropertySelector.PropertyType;
      // Operators that IsStringOperator reports are allowed only when the property type is exactly
      // string.
      if (this._filterOp.IsStringOperator() && propType != typeof(string)) {
        throw new System.InvalidOperationException("This operator can only operate on properties of type 'string'");
      }
    }
    
    /// <summary>
    /// Produces one of three shapes. Expression operators give a binary node such as t.Age &gt;
    /// Convert(30). InList gives Enumerable.Contains&lt;propType&gt;(list, t.Prop). Other operators
    /// call the string method from ToStringMethodInfo on the property.
    /// </summary>
    Expression IPredicateBuilder.Build(ParameterExpression paramExpr) {
      Type propType = this.PropertySelector.PropertyType;
      MemberExpression propExpr = this.PropertySelector.BuildPropertyExpression(paramExpr);
      // Value has already been converted by ValidateValue, so the Convert nodes below only adjust
      // a boxed value's static type.
      ConstantExpression constExpr = Expression.Constant(this.Value);
      Expression bodyExpr;
      if (_filterOp.IsExpressionOperator()) {
        var et = _filterOp.ToExpressionType();
        UnaryExpression constConvExpr = Expression.Convert(constExpr, propType);
        bodyExpr = Expression.MakeBinary(et, propExpr, constConvExpr);
      } else {
        if (_filterOp == FilterOperator.InList) {
          var containsMethodList = FensaFen.Core.TypeFns.FindGenericMethods(typeof(Enumerable), "Contains",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, new Type[] { propType });
          // Enumerable.Contains also has an overload that takes an IEqualityComparer; only the
          // two-parameter form fits the call built below.
          var containsMethod = containsMethodList.FirstOrDefault(gm => gm.GetParameters().Count() == 2);
          if (containsMethod == null) {
            throw new Exception("Internal exception - unable to build LINQ Contains clause for PredicateDescription");
          }
          bodyExpr = Expression.Call(containsMethod, constExpr, propExpr);
        } else {
          UnaryExpression constConvExpr = Expression.Convert(constExpr, propType);
          var methodInfo = _filterOp.ToStringMethodInfo();
          // Both the property and the constant get the parameterless ToLower before the string
          // method is called, which makes the comparison case-insensitive.
          if (_ignoreCase) {
            var toLowerMethodInfo = typeof(string).GetMethod("ToLower", new Type[]{});
            var caller1 = Expression.Call(propExpr, toLowerMethodInfo);
            var caller2 = Expression.Call(constConvExpr, toLowerMethodInfo);
            bodyExpr = Expression.Call(caller1, methodInfo, caller2);
          } else {
            bodyExpr = Expression.Call(propExpr, methodInfo, constConvExpr);
          }
        }
      }
      return bodyExpr;
    }

    private PropertySelector _propertySelector;
    private FilterOperator _filterOp;
    private object _value;
    private bool _ignoreCase;
  }

  /// <summary>
  /// Joins two predicate descriptions with one operator; children can themselves be composites,
  /// forming a tree.
  /// </summary>
  public class CompositePredicateDescription : BasePredicateDescription, IPredicateBuilder, FensaFen.Core.IPredicateDescription {

    internal CompositePredicateDescription(PredicateDescriptionOperator op, FensaFen.Core.IPredicateDescription first,  FensaFen.Core.IPredicateDescription second) {
      _operator = op;
      _first = first;
      _second = second;
    }

    /// <summary>
    /// Turns a sequence into a right-leaning chain: [a, b, c] with And becomes a And (b And c). The
    /// innermost composite has only _first. An empty sequence throws.
    /// </summary>
    internal CompositePredicateDescription(PredicateDescriptionOperator op, IEnumerable<FensaFen.Core.IPredicateDescription> predicateDescriptions) {
      if (!predicateDescriptions.Any()) {
        throw new ArgumentException("This method requires at least 1 predicate description", "predicateDescriptions");
      }
      _operator = op;
      _first = predicateDescriptions.First();
      var rest = predicateDescriptions.Skip(1);
      if (rest.Any()) {
        _second = new CompositePredicateDescription(op, rest);
      }
    }

    /// <summary>
    /// Taken from the first child only; the sequence constructor does not check that the others
    /// share it.
    /// </summary>
    public override Type InstanceType {
      get { return _first.InstanceType; }
    }

    Expression IPredicateBuilder.Build(ParameterExpression parameterExpr) {
      Expression expr;
      // With operator None or no second child, the first child's expression is used alone;
      // otherwise the children are joined with short-circuit AndAlso or OrElse.
      if (_operator == PredicateDescriptionOperator.None || _second == null) {
        expr = First.Build(parameterExpr);
      } else {
        var firstExpr = First.Build(parameterExpr);
        var secondExpr = Second.Build(parameterExpr);
        if (_operator == PredicateDescriptionOperator.And) {
          expr = Expression.AndAlso(firstExpr, secondExpr);
        } else {
          expr = Expression.OrElse(firstExpr, secondExpr);
        }
      }
      return expr;
    }

    private IPredicateBuilder First {
      // This cast throws InvalidCastException if a child does not implement IPredicateBuilder.
      get  { return (IPredicateBuilder)_first;  }
    }

    private IPredicateBuilder Second {
      get { return (IPredicateBuilder)_second; }
    }

    private PredicateDescriptionOperator _operator;
    private FensaFen.Core.IPredicateDescription _first;
    private FensaFen.Core.IPredicateDescription _second;

  }

  /// <summary>
  /// One step of a multi-property sort; ThenBy appends further steps, and the debugger shows
  /// ToString output.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ToString()}")]
  public class PropertySortSelector : CompositePropertySelector, FensaFen.Core.IPropertySortSelector  {

    /// <summary>
    /// Create a new instance of the PropertySortSelector that represents a simple sort business object sort.
    /// </summary>
    /// <param name="instanceType">The BusinessObject type of object to be sorted.</param>
    /// <param name="propertyName">The name of the BOType property to be sorted.</param>
    /// <param name="sortDirection">The direction of the sort.</param>
    public PropertySortSelector(Type instanceType, string propertyName, ListSortDirection sortDirection = ListSortDirection.Ascending )
        : base(instanceType, propertyName) {
          this.SortDirection = sortDirection;
    }

    protected PropertySortSelector(PropertySortSelector selector) : base(selector) {
      this.SortDirection = selector.SortDirection;
    }

    /// <summary>
    /// Copies made through this override stay PropertySortSelectors and keep their direction.
    /// </summary>
    protected override CompositePropertySelector Clone() {
      return new PropertySortSelector(this);
    }

    public ListSortDirection SortDirection { get; private set; }

    public static PropertySortSelector Combine(IEnumerable<PropertySortSelector> propertySortSelectors) {
      return CompositePropertySelector.Combine<PropertySortSelector>(propertySortSelectors);
    }

    public PropertySortSelector ThenBy(string propertyName, ListSortDirection sortDirection = ListSortDirection.Ascending) {
      // The new step uses this selector's InstanceType, so propertyName must name a property of
      // that type.
      return ThenBy(new PropertySortSelector(this.InstanceType, propertyName, sortDirection));
    }

    public PropertySortSelector ThenBy(PropertySortSelector propertySortSelector) {
      return this.Add<PropertySortSelector>(propertySortSelector);
    }

    public IEnumerable<PropertySortSelector> GetChainedSelectors() {
      // This cast throws if any chained selector is not a PropertySortSelector.
      return this.Selectors.Cast<PropertySortSelector>();
    }

    /// <summary>
    /// Return a string that shows the property and its associated sort-order.
    /// </summary>
    public override string ToString() {
      string result = String.Format("{0}.OrderBy ", this.InstanceType);
      // Each step is written as "(Name: System.String - Ascending)", and the parts are joined by
      // ToAggregateString with " ThenBy ".
      string second = this.GetChainedSelectors()
        .Select( selector => String.Format(
          "({0}: {1} - {2})", 
          selector.PropertyName,
          selector.PropertyType,
          selector.SortDirection
          )).ToAggregateString( " ThenBy ");
      return result + second;
    }
  }

}
