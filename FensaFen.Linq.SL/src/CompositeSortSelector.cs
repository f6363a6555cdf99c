/*
 * Combines sort selectors into one flat ordered list: the first entry gives the OrderBy and each
 * later entry a ThenBy. Setting the instance type later sends it to every entry.
 */
using System;
using System.Collections.Generic;
using FensaFen.Core;
using System.Linq;

#pragma warning disable 1591

namespace FensaFen.Linq {

  public class CompositeSortSelector : SelectorCollection<SortSelector, CompositeSortSelector>, ISortSelector, IHasLazyInstanceType {

    public CompositeSortSelector() { }

    protected CompositeSortSelector(CompositeSortSelector other) : base(other) { }

    /// <summary>
    /// A nested CompositeSortSelector is unpacked so that its entries keep their relative order.
    /// </summary>
    public CompositeSortSelector(IEnumerable<ISortSelector> selectors) {
      selectors.ForEach(s => {
        if (s is SortSelector) {
          Selectors.Add((SortSelector)s);
        } else {
          Selectors.AddRange(((CompositeSortSelector)s).Selectors);
        }
      });
    }

    public override string ToString() {
      var firstDesc = String.Format("{0}.OrderBy ", this.InstanceType);
      // For two entries this gives "(A: Int32 - Ascending) ThenBy (B: String - Descending)".
      var ndescs = Selectors.Select(selector => String.Format("({0}: {1} - {2})", selector.Description, selector.ReturnType, selector.SortDirection)).ToAggregateString(" ThenBy ");
      return firstDesc + ndescs;
    }

    void IHasLazyInstanceType.SetInstanceType(Type instanceType) {
      Selectors.ForEach(s => s.InstanceType = instanceType);
    }
  }
}
