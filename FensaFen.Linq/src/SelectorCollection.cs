/*
 * Base for lists of member selectors, where U names the concrete collection so Clone can create
 * one through its parameterless constructor. The copy constructor and Clone build a new list
 * holding the same selector objects, so list changes stay separate but the selectors themselves
 * are shared.
 */
namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using FensaFen.Core;

  public abstract class SelectorCollection<T, U>
    where T : MemberSelector
    where U : SelectorCollection<T, U>, new() {
    protected SelectorCollection() {
      this.Selectors = new List<T>();
    }

    protected SelectorCollection(U selectorCollection) {
      this.Selectors = selectorCollection.Selectors.ToList();
    }

    protected U Clone() {
      var other = new U();
      other.Selectors = this.Selectors.ToList();
      return other;
    }

    public Type InstanceType {
      get {
        // Null unless every selector is resolved; an empty collection also yields null, so index 0
        // is never reached.
        if (this.Selectors.Count == 0 || this.Selectors.Any(s => s.InstanceType == null)) {
          return null;
        }
        else {
          var firstSelector = this.Selectors[0];
          return firstSelector.InstanceType;
        }
      }
      internal set {
        // Each selector resolves its members as soon as its type is set.
        this.Selectors.ForEach(s => s.InstanceType = value);
      }
    }

    public override string ToString() {
      // Unresolved selectors appear as "{Not yet resolved}".
      return this.Selectors.Select(s => s.Description).ToAggregateString("|");
    }

    public List<T> Selectors { get; private set; }
  }
}
