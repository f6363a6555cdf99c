/*
 * An obsolete property-path projection that keeps its own alias rules but hands all projection
 * work to the newer selectors. On first use, each chained selector is converted into a
 * ProjectionSelector. A single result is kept as is, and several are wrapped in an
 * AnonymousProjectionSelector. ProjectionType, IsDynamicProjection, ToLambdaExpression and
 * ToString all read this cached conversion, so selectors added after it is built are not
 * reflected.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.Linq {

  [Obsolete("Use ProjectionSelector instead")]
  public class PropertyProjectionSelector : CompositePropertySelector, IPropertyProjectionSelector, IProjectionSelector {

    /// <summary>
    /// Setting Alias through its private setter applies the nested-path check at construction.
    /// </summary>
    public PropertyProjectionSelector(Type instanceType, string propertyName, string alias = null) : base(instanceType, propertyName) {
      Alias = alias;
    }

    protected PropertyProjectionSelector(PropertyProjectionSelector selector) : base(selector) {
      // The getter falls back to PropertyName, so a source with no alias and PropertyName "Name"
      // yields a copy whose stored alias is "Name".
      Alias = selector.Alias;
    }

    protected override CompositePropertySelector Clone() {
      return new PropertyProjectionSelector(this);
    }

    internal IProjectionSelector ToNonObsoleteProjectionSelector() {

      if (_convertedProjectionSelector == null) {

        var resultSelectors = GetChainedSelectors().Select(
          pss => new ProjectionSelector(pss.InstanceType, pss.PropertyName, pss.Alias)).ToList();

        // One chained selector gives a plain ProjectionSelector. Two or more give an anonymous
        // projection, which makes IsDynamicProjection true.
        if (resultSelectors.Count == 1) {
          _convertedProjectionSelector = resultSelectors[0];
        } else {
          _convertedProjectionSelector = new AnonymousProjectionSelector(resultSelectors.Cast<IProjectionSelector>());
        }
      }
      return _convertedProjectionSelector;
    }

    public static PropertyProjectionSelector Combine(IEnumerable<PropertyProjectionSelector> propertyProjectionSelectors) {
      return CompositePropertySelector.Combine(propertyProjectionSelectors);
    }

    #region IPropertyProjectionSelector implementation

    public Type ProjectionType {
      get {
        return ToNonObsoleteProjectionSelector().ProjectionType;
      }
    }

    public bool IsDynamicProjection {
      get {
        return (ToNonObsoleteProjectionSelector() is AnonymousProjectionSelector);
      }
    }

    // e.g. t => new Blah { Name = t.Name }
    public LambdaExpression ToLambdaExpression(Type delegateType = null) {

      return ToNonObsoleteProjectionSelector().ToLambdaExpression(delegateType);

    }


    public string Alias {
      get { return _alias ?? PropertyName; }
      private set {
        // For a path such as "Address.City", the alias must be given and must have no dot. "City"
        // is accepted, while null or "Address.City" throws.
        if (IsNestedSelector) {
          // this is a 'path' not a 'name' ( i.e. has a '.' in it.
          if (value == null || value.Contains(".")) {
            throw new ArgumentException("An alias must be specified for any 'nested' PropertyProjectionSelector ( a selector with a PropertyName that is actually a PropertyPath ) and the alias must be a valid .NET property name");
          }
        }
        _alias = value;
      }
    }

    public PropertyProjectionSelector Add(string propertyName, string alias = null) {

      // The new selector reuses this selector's InstanceType, so propertyName is resolved against
      // the same source type.
      return Add(new PropertyProjectionSelector(InstanceType, propertyName, alias));
    }

    public PropertyProjectionSelector Add(PropertyProjectionSelector propertyProjectionSelector) {

      return base.Add(propertyProjectionSelector);
    }

    public IEnumerable<PropertyProjectionSelector> GetChainedSelectors() {
      // Every chained selector is cast to PropertyProjectionSelector, so any other kind would
      // throw when enumerated.
      return this.Selectors.Cast<PropertyProjectionSelector>();
    }
    #endregion

    public override string ToString() {
      return ToNonObsoleteProjectionSelector().ToString();
    }

    #region Private fields

    private IProjectionSelector _convertedProjectionSelector;
    private string _alias;
    #endregion

  }
}
