using System;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The possible EntityState transitions
  /// </summary>
  [Flags]
  public enum EntityState {
    /// <summary>
    /// The Entity is in the _detached Entities not manager by an EntityManager
    /// </summary>
    Detached = 0x1,
    /// <summary>
    /// The Entity is Unchanged since its OriginalValues were established - implies the CurrentValues of its EntityAspect are null
    /// and that its ObservableCollections do not meet the MissingExtensions criteria (implying they are not changed).
    /// </summary>
    Unchanged = 0x2,
    /// <summary>
    /// the Entity is newly added to an EntityManager
    /// </summary>
    Added = 0x4,
    /// <summary>
    /// The Entity has been deleted from an EntityManager
    /// </summary>
    Deleted = 0x8,
    /// <summary>
    /// The Entity's OriginalValues are non-null and an ArePropertiesChanged or AreComplexPropertiesChanged
    /// has been established on the entity - or: The Entity's ObservableCollections meet the MissingExtensions
    /// criteria.
    /// </summary>
    Modified = 0x10,

    /// <summary>
    /// Default Bitmask
    /// </summary>
    /// <remarks>Useful when using a particular EntityState as an overall action set.</remarks>
    AnyAddedModifiedOrDeleted = 0x4 | 0x8 | 0x10, //0x1C

    /// <summary>
    /// Default Bitmask
    /// </summary>
    /// <remarks>Useful when using a particular EntityState as an overall action set</remarks>
    AllButDetached = 0x2 | 0x4 | 0x8 | 0x10, //0x1E
  }
}
