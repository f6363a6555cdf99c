using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using FensaFen.Core;
using System.Linq;

#pragma warning disable 1591

namespace FensaFen.Linq {
  /// <summary>
  /// PropertySelector with a settable <see cref="Alias"/>
  /// </summary>
  [Obsolete("Use ProjectionSelector instead")]
  /// <threadsafety static="true" instance="false" />
  public class PropertyProjectionSelector : CompositePropertySelector, IPropertyProjectionSelector {
    private IProjectionSelector _convertedProjectionSelector;
    private string _alias;

    public PropertyProjectionSelector(Type instanceType, string propertyName, string alias = null)
      : base(instanceType, propertyName) {
      this.Alias = alias;
    }

    protected PropertyProjectionSelector(PropertyProjectionSelector selector)
      : base(selector) {
      this.Alias = selector.Alias;
    }

    protected override CompositePropertySelector Clone() {
      return new PropertyProjectionSelector(this);
    }

    internal IProjectionSelector ToNonObsoleteProjectionSelector() {
      if (_convertedProjectionSelector == null) {
        // Each chained selector becomes its own ProjectionSelector, keeping its alias.
        var propertyProjectionSelectors = GetChainedSelectors().Select(pss => new ProjectionSelector(pss.InstanceType, pss.PropertyName, pss.Alias)).ToList();
        // A single selector is used directly; two or more are wrapped so they project into a
        // dynamic type.
        if (propertyProjectionSelectors.Count == 1) {
          // The conversion is cached, so Add calls made after the first conversion do not change
          // the result.
          _convertedProjectionSelector = propertyProjectionSelectors[0];
        } else {
          _convertedProjectionSelector = new AnonymousProjectionSelector(propertyProjectionSelectors.Cast<IProjectionSelector>());
        }
      }
      return _convertedProjectionSelector;
    }

    /// <summary>
    /// The return <see cref="Type"/> for this PropertyProjectionSelector.
    /// </summary>
    public Type ProjectionType {
      get { return this.ToNonObsoleteProjectionSelector().ProjectionType; }
    }

    /// <summary>
    /// Returns whether this PropertyProjectionSelector is a 'composite'; i.e. whether there are more than one PropertyProjectionSelectors.
    /// </summary>
    public bool IsDynamicProjection {
      // True only when the conversion yielded more than one selector.
      get { return this.ToNonObsoleteProjectionSelector() is AnonymousProjectionSelector; }
    }

    /// <summary>
    /// Converts this PropertyProjectionSelector into a LambdaExpression.
    /// </summary>
    public LambdaExpression ToLambdaExpression() {
      return this.ToNonObsoleteProjectionSelector().ToLambdaExpression();
    }

    /// <summary>
    /// The 'Alias' for our last (youngest) PropertySelector.
    /// </summary>
    public string Alias {
      // Without an explicit alias, the property name is used, so a non-nested selector always has
      // a name.
      get { return _alias ?? PropertyName; }
      private set {
        if (IsNestedSelector) {
          // A nested property path cannot itself become a property name, so it needs an alias
          // without dots.
          if (value == null || value.Contains(".")) {
            throw new ArgumentException("An alias must be specified for any 'nested' PropertyProjectionSelector ( a selector with a PropertyName that is actually a PropertyPath ) and the alias must be a valid .NET property name");
          }
        }
        _alias = value;
      }
    }

    /// <summary>
    /// Adds a new <see cref="PropertyProjectionSelector"/> to the list of candidates.  The new property name will be added to the end of the property <see cref="PropertyPath"/>.
    /// </summary>
    /// <returns>current instance</returns>
    public PropertyProjectionSelector Add(string propertyName, string alias = null) {
      return Add(new PropertyProjectionSelector(InstanceType, propertyName, alias));
    }

    /// <summary>
    /// Adds a new <see cref="PropertyProjectionSelector"/> to the list of candidates.  The new <see cref="PropertyProjectionSelector"/> propertyName will be added to the end of the property <see cref="PropertyPath"/>.
    /// </summary>
    public PropertyProjectionSelector Add(PropertyProjectionSelector propertyProjectionSelector) {
      return this.Add<PropertyProjectionSelector>(propertyProjectionSelector);
    }

    /// <summary>
    /// Combines a number of propertyProjectionSelectors into a single composite selector.
    /// </summary>
    public static PropertyProjectionSelector Combine(IEnumerable<PropertyProjectionSelector> propertyProjectionSelectors) {
      // Returns the base Combine result typed for this class.
      return CompositePropertySelector.Combine(propertyProjectionSelectors);
    }

    /// <summary>
    /// The list of individual <see cref="PropertyProjectionSelector"/>s that are combined to form this <see cref="CompositePropertySelector"/>.
    /// </summary>
    public IEnumerable<PropertyProjectionSelector> GetChainedSelectors() {
      // Throws InvalidCastException if any chained selector is not a PropertyProjectionSelector.
      return Selectors.Cast<PropertyProjectionSelector>();
    }

    public override string ToString() {
      return this.ToNonObsoleteProjectionSelector().ToString();
    }

  }
}
