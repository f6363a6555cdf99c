using System;


namespace FensaFen.Core {

  /// <summary>
  /// Interface exposed by PropertySortSelector.
  /// </summary>
  public interface IPropertySortSelector {

    /// <summary>
    /// Returns the type of object to which this selector applies
    /// </summary>
    Type InstanceType { get; }
  }

}
