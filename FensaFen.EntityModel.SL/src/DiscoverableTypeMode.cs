using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Determines how the application behaves when a diffusing query encounters
  /// an unknwon type.
  /// Backing type of the <see cref="EntityProperty.DiscoverableMode" /> metadata property.
  /// </summary>
  [Flags]
  public enum DiscoverableTypeMode {
    /// <summary>
    /// Default.  Any unknown data is ignored or cause an exception to
    /// be thrown depending on the property's ClientAccessMode
    /// and whether the property is mapped (i.e. declarable as a client-side property through 
    /// EntityManager.RegisterMappedType).
    /// </summary>
    KnownType = 1,
  }
}
