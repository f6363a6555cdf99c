using System;

namespace FensaFen.Core {

  /// <summary>
  /// Interface exposed by the obsolete <see cref="FensaFen.Linq.PropertyProjectionSelector"/>.
  /// </summary>
  public interface IPropertyProjectionSelector {

    /// <summary>
    /// Returns the type of object to which this selector applies.
    /// </summary>
    Type InstanceType { get; }

    /// <summary>
    /// The type that is projected.
    /// </summary>
    Type ProjectionType { get; }

    /// <summary>
    /// True when the projection produces a generated (dynamic) type.
    /// </summary>
    bool IsDynamicProjection { get; }
  }

}
