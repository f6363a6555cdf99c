using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.ObjectModel;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Description of a property(possibly nested) on a specified <see cref="System.Type"/>.
  /// </summary>
  [DebuggerDisplay("{InstanceType} - {PropertyName}: {PropertyType}")]
  public class PropertySelector {

    /// <summary>
    /// Constructs a new instance of the <see cref="PropertySelector"/> type.
    /// </summary>
    /// <param name="instanceType">The Type on which the specified property is located.</param>
    /// <param name="propertyName">The name of the property.</param>
    public PropertySelector(Type instanceType, string propertyName) {
      InstanceType = instanceType;
      _propertyName = propertyName;
      ValidatePropertyName();
    }

    public PropertySelector(PropertySelector selector) {
      InstanceType = selector.InstanceType;
      _propertyName = selector._propertyName;
      // The property chain is copied into a new list, so the copy and the source do not share it.
      // The copy is not validated again.
      _properties = selector._properties.ToList();
    }

    /// <summary>
    /// Returns the instanceType to which this selector was bound
    /// </summary>
    public Type InstanceType { get; private set; }

    private string _propertyName;
    /// <summary>
    /// Returns the property name.
    /// </summary>
    public string PropertyName {
      get { return _propertyName; }
      private set { _propertyName = value;  }
    }
    
    /// <summary>
    /// Returns a read-only collection of PropertyInfo(s) corresponding to each
    /// property in the nested PropertyName.
    /// </summary>
    public ReadOnlyCollection<PropertyInfo> Properties {
      // This is a read-only wrapper over the live list, not a snapshot.
      get { return _properties.AsReadOnly(); }
    }

    /// <summary>
    /// Returns the <see cref="Type"/> of the property.
    /// </summary>
    public Type PropertyType {
      // Last() throws on an empty chain. Split always returns at least one part, so a chain that
      // passed validation has at least one property.
      get { return _properties.Last().PropertyType; }
    }

    /// <summary>
    /// Indicates whether this property is nested.
    /// </summary>
    public bool IsNestedSelector
    {
      // A name with a dot, such as "Address.City", resolves to two properties and so counts as
      // nested.
      get { return _properties.Count > 1; }
    }

    /// <summary>
    /// Converts a property selector to a property sort selector.
    /// </summary>
    /// <param name="sortDirection">The <see cref="ListSortDirection"/> for the sort. Default is Ascending.</param>
    /// <returns>A <see cref="PropertySortSelector"/> set to the same InstanceType and PropertyName as the source selector.</returns>
    public PropertySortSelector ToSortSelector(ListSortDirection sortDirection = ListSortDirection.Ascending) {
      // The new selector re-resolves PropertyName from scratch. Only the name and the type are
      // carried over.
      return new PropertySortSelector(InstanceType, PropertyName, sortDirection);
    }
    
    /// <summary>
    /// Get's the string version of the equivalent LamdaExpression
    /// </summary>
    /// <returns>A string representation of the LamdaExpression</returns>
    public override string ToString() {
      return ToLambdaExpression().ToString();
    }

    /// <summary>
    /// Translates this instance into a linq expression.
    /// </summary>
    /// <returns>Lambda expression representing this property selector.</returns>
    public LambdaExpression ToLambdaExpression() {
      // The parameter is always named "t", and that name shows up in ToString output.
      var parmExpr = Expression.Parameter(InstanceType, "t");
      var propExpr = BuildPropertyExpression(parmExpr);

      var eqExpr = Expression.Lambda(propExpr, parmExpr);
      return eqExpr;
    }

    internal MemberExpression BuildPropertyExpression(ParameterExpression parmExpr) {
      // The chain is walked left to right. For "Address.City" this builds t.Address.City, each
      // access resting on the one before it.
      var propertyExpr = Expression.Property(parmExpr, _properties.First());
      foreach (var prop in _properties.Skip(1)) {
        propertyExpr = Expression.Property(propertyExpr, prop);
      }
      return propertyExpr;
    }


    private void ValidatePropertyName() {
      // Each dot-separated part is looked up on the type of the previous part. Name matching
      // ignores case.
      var pathParts = PropertyName.Split('.');
      _properties = new List<PropertyInfo>();
      var type = InstanceType;
      foreach (var partId in pathParts) {
        // The cast to PropertyInfo assumes the lookup returns a property. Resolving to a field
        // would make this cast fail.
        var pi = (PropertyInfo) type.FindPropertyOrField(partId, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (pi == null) {
          var msg = string.Format("Unable to locate property '{0}' on type '{1}'.", partId, type);
          // Resolution stops at the first part that cannot be found.
          throw new Exception(msg);
        }
        _properties.Add(pi);
        type = pi.PropertyType;
      }
    }

    private List<PropertyInfo> _properties;
  }

  /// <summary>
  /// Base class for property selectors that can be combined into a composite - <see cref="PropertySortSelector"/> and <see cref="PropertyGroupSelector"/>.
  /// </summary>
  public abstract class CompositePropertySelector : PropertySelector {
    #region public protected

    protected abstract CompositePropertySelector Clone();

    /// <summary>
    /// Base constructor.
    /// </summary>
    /// <param name="instanceType">CompositePropertySelector's end type.</param>
    /// <param name="propertyName">Name of the property to be sorted/grouped by.</param>
    protected CompositePropertySelector(Type instanceType, string propertyName) : base(instanceType, propertyName) {}

    protected CompositePropertySelector(CompositePropertySelector selector) : base (selector)
    {
      // The copy takes over the source's chain with itself in place of the source's root. The
      // other links are shared with the source, not cloned.
      var selectors = selector.Selectors.ToList();
      selectors[0] = this;
      // Only the root holds the list. A selector whose field is null acts as a chain of one.
      selectors[0]._selectors = selectors;
    }

    /// <summary>
    /// Indicates whether this selector is part of a composite.
    /// </summary>
    public bool IsChainedSelector
    {
      // This enumerates the whole chain each time it is read.
      get { return Selectors.Count() > 1; }
    }

    #endregion

    #region Protected static methods

    protected static T Combine<T>(IEnumerable<T> compositeSelectors) where T : CompositePropertySelector {
      if (!compositeSelectors.Any())
        throw new ArgumentException("There must be at least one propertySortSelector");

      // Each input is cloned first, so the combined chain never changes the inputs' own lists. The
      // first clone's root becomes the new root.
      var newSelectors = compositeSelectors.SelectMany(s => s.Clone().Selectors).ToList();
      // The cast to T holds because every element comes from an input of type T.
      var newRoot = (T) newSelectors.First();

      newRoot._selectors = newSelectors;

      return newRoot;
    }

    #endregion

    #region Protected methods

    protected T Add<T> (T compositeSelector) where T: CompositePropertySelector
    {
      // Only the instance types are compared. Property types may differ.
      if (compositeSelector.InstanceType != InstanceType)
        throw new ArgumentException("PropertySelectors with different InstanceTypes cannot be combined");

      // Both sides are cloned, so the result is a new chain: this chain's selectors followed by
      // the argument's.
      var newSelectors = Clone().Selectors.Concat(compositeSelector.Clone().Selectors).ToList();
      var newRoot = (T) newSelectors.First();

      newRoot._selectors = newSelectors;

      return newRoot;
    }
    #endregion
    
    #region Protected/internal properties

    /// <summary>
    /// Access to the list of selectors that make up the composite.
    /// </summary>
    protected internal IEnumerable<CompositePropertySelector> Selectors {
      get {
        // A selector that was never combined yields only itself.
        if (_selectors == null) {
          yield return this;
        } else {
          foreach (var selector in _selectors) {
            yield return selector;
          }
        }
      }
    }

    #endregion

    #region Private Fields
    private List<CompositePropertySelector> _selectors;
    
    #endregion
  }

}
