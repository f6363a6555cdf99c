using System;
using System.Linq;
using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// U is the concrete collection type, so that Clone can return the derived type.
  /// </summary>
  public abstract class SelectorCollection<T,U> where T : MemberSelector where U : SelectorCollection<T,U>, new() {
    protected SelectorCollection() {
      Selectors = new List<T>();
    }

    protected SelectorCollection(U selectorCollection) {
      // The list is copied, but the selectors in it are shared with the source.
      Selectors = selectorCollection.Selectors.ToList();
    }

    protected U Clone() {
      var clone = new U();
      clone.Selectors = Selectors.ToList();
      return clone;
    }

    public Type InstanceType {
      get {
        // Any unbound selector makes the whole collection count as unbound. Otherwise the first
        // selector's type is reported, with no check that the others agree. An empty collection
        // also counts as unbound.
        if (Selectors.Count == 0 || Selectors.Any(s => s.InstanceType == null)) {
          return null;
        } else {
          var selector = Selectors[0];
          return selector.InstanceType;
        }
      }
      internal set {
        // Binding each selector also forces it to resolve, so a bad path throws here.
        Selectors.ForEach(s => s.InstanceType = value);
      }
    }

    public override string ToString() {
      return Selectors.Select(s => s.Description).ToAggregateString("|");
    }
    public List<T> Selectors { get; private set; }    
  }
}
