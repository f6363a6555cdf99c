using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using System.Collections.Generic;

namespace FensaFen.Linq {
  /// <summary>
  /// Class to represent a single or chained PropertyPath on an instance type.
  /// </summary>
  /// <seealso cref="FensaFen.Core.IProjectionSelector" />
  /// <seealso cref="FensaFen.Util.PropertyPath" />
  [DebuggerDisplay("{ToString()}")]
  public class ProjectionSelector : MemberSelector, IProjectionSelector {

    /// <summary>
    /// Constructs a new IProjectionSelector
    /// </summary>
    /// <param name="instanceType">Type of the instance against which this selector is to applied.</param>
    /// <param name="propertyPath">The property path, relative to the instance type. May be a simple or chained Property path.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(Type instanceType, string propertyPath, string alias = null) : base(instanceType, propertyPath) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new unresolved ProjectionSelector.  This selector will be resolved later.
    /// </summary>
    /// <param name="propertyPath">The property path. May be a simple or chained Property path.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(string propertyPath, string alias = null) : base(propertyPath) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new IProjectionSelector
    /// </summary>
    /// <param name="instanceType">Type of the instance against which this selector is to applied.</param>
    /// <param name="methodName">The name of an Enumerable extension method that is to be applied</param>
    /// <param name="predicate">The optional predicate to apply as a further filter.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(Type instanceType, string methodName, IPredicateDescription predicate, string alias = null) : base(instanceType, methodName, predicate) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new unresolved ProjectionSelector.  This selector will be resolved later.
    /// </summary>
    /// <param name="methodName">The name of an Enumerable extension method that is to be applied</param>
    /// <param name="predicate">The optional predicate to apply as a further filter.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(string methodName, IPredicateDescription predicate, string alias = null) : base(methodName, predicate) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new IProjectionSelector
    /// </summary>
    /// <param name="instanceType">Type of the instance against which this selector is to applied.</param>
    /// <param name="methodName">The name of an Enumerable extension method that is to be applied</param>
    /// <param name="projection">The optional projection to apply as a further filter.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(Type instanceType, string methodName, IProjectionSelector projection, string alias = null) : base(instanceType, methodName, projection) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new unresolved ProjectionSelector.  This selector will be resolved later.
    /// </summary>
    /// <param name="methodName">The name of an Enumerable extension method that is to be applied</param>
    /// <param name="projection">The optional projection to apply as a further filter.</param>
    /// <param name="alias">The optional alias to use instead of the propertyPath. Note this alias will not be available if a chained property path is selected.</param>
    public ProjectionSelector(string methodName, IProjectionSelector projection, string alias = null) : base(methodName, projection) {
      this.Alias = alias;
    }

    /// <summary>
    /// Constructs a new ProjectionSelector from an existing MemberSelector.
    /// </summary>
    /// <param name="selector">The selector.</param>
    /// <param name="alias">The alias.</param>
    public ProjectionSelector(MemberSelector selector, string alias = null) : base(selector) {
      // A null alias keeps the source projection's alias; a non-null one replaces it.
      if (selector is ProjectionSelector && alias == null) {
        this.Alias = ((ProjectionSelector)selector).Alias;
      }
      else {
        this.Alias = alias;
      }
    }

    /// <summary>
    /// Constructs a new ProjectionSelector with an Alias.
    /// </summary>
    /// <param name="alias">The alias.</param>
    /// <returns></returns>
    public ProjectionSelector WithAlias(string alias) {
      // Returns a copy; this instance keeps its own alias.
      return new ProjectionSelector(this, alias);
    }

    /// <summary>
    /// Clones this instance.
    /// This method is fairly uninteresting on its own since the <see cref="ProjectionSelector"/> type is immutable. It is primarily useful when subclassing an existing <see cref="ProjectionSelector"/> type.
    /// The purpose of subclassing a <see cref="ProjectionSelector"/> is to provide some custom functionality for a particular domain, and the <see cref="Clone"/> method here will insure that this custom functionality will be properly returned when chaining two instances.
    /// </summary>
    public override MemberSelector Clone() {
      // Null alias keeps this instance's alias when cloning.
      return new ProjectionSelector(this, null);
    }

    /// <summary>
    /// Gets the string that identifies the property or chained property path by which this projection can be reference.
    /// If an alias has been provided, it will be the alias.  Otherwise the result will be the name of a simple property or the complete property path for a chained property.
    /// </summary>
    /// <value>The alias.</value>
    public string Alias {
      get {
        if (_alias != null) return _alias;
        if (InstanceType == null) return null;
        // Chained paths and method calls have no implicit alias; only a single property's name is
        // used.
        if (Members.Count > 1) return null;
        var sig = Members.First() as PropertySignature;
        return sig == null ? null : sig.PropertyName;
      }
      private set { _alias = value; }
    }

    /// <summary>
    /// Gets the type that is projected by this projection.
    /// </summary>
    public Type ProjectionType {
      get {
        // Same as ReturnType, so it is null while the selector is unresolved.
        return ReturnType;
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString() {
      if (Alias != null) {
        return string.Format("{0} as {1} -> {2}", Description, Alias, ProjectionType);
      }
      else {
        return string.Format("{0} -> {1}", Description, ProjectionType);
      }
    }

    public static AnonymousProjectionSelector Combine(IEnumerable<IProjectionSelector> selectors) {
      return new AnonymousProjectionSelector(selectors);
    }

    private string _alias;
  }
}
