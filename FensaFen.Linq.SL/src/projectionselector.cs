/*
 * A MemberSelector used as a projection: it adds an optional alias and exposes the return type as
 * ProjectionType. Its constructors mirror the base ones in bound and unbound forms. Clone and
 * WithAlias both go through the copy constructor, which keeps the source's alias unless a new one
 * is given. Without an explicit alias, a single property segment supplies its own name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Linq {
  public class ProjectionSelector : MemberSelector, IProjectionSelector {

    public ProjectionSelector(Type instanceType, string propertyPath, string alias = null)
      : base(instanceType, propertyPath) {
      Alias = alias;
    }

    public ProjectionSelector(string propertyPath, string alias = null) 
      : base(propertyPath) { 
      Alias = alias;
    
    }

    public ProjectionSelector(Type instanceType, string methodName, IPredicateDescription predicate, string alias = null)
      : base(instanceType, methodName, predicate) {
      Alias = alias;
    }

    public ProjectionSelector(string methodName, IPredicateDescription predicate, string alias = null)
      : base(methodName, predicate) {
      Alias = alias;
    }

    public ProjectionSelector(Type instanceType, string methodName, IProjectionSelector projection, string alias = null)
      : base(instanceType, methodName, projection) {
      Alias = alias;
    }

    public ProjectionSelector(string methodName, IProjectionSelector projection, string alias = null)
      : base(methodName, projection) {
      Alias = alias;
    }

    /// <summary>
    /// A null alias means inherit, so Clone and WithAlias(null) keep the source's alias instead of
    /// clearing it.
    /// </summary>
    public ProjectionSelector(MemberSelector selector, string alias = null) : base(selector) {
      if (selector is ProjectionSelector && alias == null) {
        this.Alias = ((ProjectionSelector)selector).Alias;
      } else {
        this.Alias = alias;
      }
    }

    public ProjectionSelector WithAlias(string alias) {
      return new ProjectionSelector(this, alias);
    }

    public override MemberSelector Clone() {
      return new ProjectionSelector(this, null);
    }

    public string Alias {
      // 'Name' yields Name; chained 'Customer.Name', a method segment or an unbound selector
      // yields null. The unbound check comes first, so reading Alias never forces resolution.
      get {
        if (_alias != null) return _alias;
        if (InstanceType == null) return null;
        if (Members.Count > 1) return null;
        var member = Members.First();
        var propMember = member as MemberSelector.PropertySignature; 
        if (propMember != null) {
          return propMember.PropertyName;
        } 
        return null;
      }
      private set {
        _alias = value;
      }
    }

    public Type ProjectionType {
      get {
        return this.ReturnType;
      }
    }

    public override string ToString() {
      if (Alias != null) {
        // For example 'Name as CustomerName -> System.String'.
        return string.Format("{0} as {1} -> {2}", Description, Alias, ProjectionType);
      } else {
        return string.Format("{0} -> {1}", Description, ProjectionType);
      }
    }

    #region Static Members
    public static AnonymousProjectionSelector Combine(IEnumerable<IProjectionSelector> selectors) {
      return new AnonymousProjectionSelector(selectors);
    }

    #endregion

    private string _alias;
  }
}
