using System;

namespace FensaFen.Core {
  /// <summary>
  /// A sort specification (one or more sort keys) over instances of <see cref="InstanceType"/>,
  /// built by FensaFen.Linq's SortSelector and CompositeSortSelector.
  /// </summary>
  public interface ISortSelector {
    /// <summary>The type of the instances sorted.</summary>
    Type InstanceType { get; }
  }
}
