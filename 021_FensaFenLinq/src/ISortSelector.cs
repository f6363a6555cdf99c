using System;

namespace FensaFen.Core {

  /// <summary>
  /// Interface exposed by sort selectors (<see cref="FensaFen.Linq.SortSelector"/> and
  /// <see cref="FensaFen.Linq.CompositeSortSelector"/>).
  /// </summary>
  public interface ISortSelector {

    /// <summary>
    /// Returns the type of object to which this selector applies; null while the selector is not yet resolved.
    /// </summary>
    Type InstanceType { get; }
  }

}
