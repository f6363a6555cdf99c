/*
 * Holds sort selectors in order: the first is the primary key and the rest are ThenBy keys. Nested
 * composites are flattened on construction, and setting the instance type resolves each selector
 * against it.
 */
namespace FensaFen.Linq {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using FensaFen.Core;

  public  class CompositeSortSelector : SelectorCollection<SortSelector, CompositeSortSelector>, ISortSelector, IHasLazyInstanceType {

    public CompositeSortSelector() {
    }

    protected CompositeSortSelector(CompositeSortSelector other) : base(other) {
      
    }

    public CompositeSortSelector(IEnumerable<ISortSelector> selectors) {
      selectors.ForEach(s => {
        if (s is SortSelector) {
          this.Selectors.Add((SortSelector)s);
        }
        else {
          // Any input that is not a SortSelector is read as a composite and its selectors are
          // spliced in place, so combining A, (B, C), D gives A, B, C, D.
          this.Selectors.AddRange(((CompositeSortSelector)s).Selectors);
        }
      });
      }

    public override string ToString() {
      var prefix = String.Format("{0}.OrderBy ", InstanceType);
      var infix = Selectors.Select(selector => String.Format("({0}: {1} - {2})", selector.Description, selector.ReturnType, selector.SortDirection)).ToAggregateString(" ThenBy ");
      return prefix + infix;
    }

    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      Selectors.ForEach(s=>s.InstanceType=instanceType);
    }
  }
}
