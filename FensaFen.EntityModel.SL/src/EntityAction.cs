using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// EntityActions apply to changes made to an Entity
  /// and to state changes within an EntityManager itself.
  /// Used in conjunction with <see cref="EntityManager.EntityChanged" />,
  /// which fires when entities or the EntityManager change.
  /// </summary>
  [Flags]
  public enum EntityAction {
    /// <summary>
    /// Not an action
    /// </summary>
    Nothing = 0x0,
    /// <summary>
    /// The EntityManager explicitly removed the entity (EntityManager.RemoveEntity).
    /// </summary>
    Remove = 0x1,
    /// <summary>
    /// The entity's state changed in some manner. Has been superseded by <see cref="ChangeOriginal" />, <see cref="ChangeCurrentAndOriginal" />. 
    /// </summary>
    Change = 0x02,

    /// <summary>
    /// The EntityManager.Rollback method performed some action on the entitiy (implemented, but unused).
    /// </summary>
    Rollback = 0x4,
    /// <summary>
    /// The EntityManager.AcceptAllChanges/AcceptChanges method performed some action on the entitiy (implemented, but unused).
    /// </summary>
    Commit = 0x8,
    /// <summary>
    /// The entity has been newly added to the cache within the EntityManager.  See below for specific types of 'Add' operations.
    /// </summary>
    Add = 0x10,

    /// <summary>
    /// The original version of an entity's property has changed.
    /// </summary>
    ChangeOriginal = 0x20,
    /// <summary>
    /// The original and current versions of an entity's property has changed.
    /// </summary>
    ChangeCurrentAndOriginal = 0x40,
    /// <summary>
    /// The entity has been added to the EntityManager as part of an OnQuery
    /// </summary>
    AddOnQuery = 0x100 + Add, //0x110,
    /// <summary>
    /// The entity is being added as part of merging cached results with
    /// new results from the data source - such as when a 'Refresh' occurs.
    /// For Internal use only!
    /// </summary>
    AddOnImport = 0x200 + Add, //0x210,
    /// <summary>
    /// The entity has been added as part of an explicit call to EntityManager.Attach
    /// </summary>
    AddOnAttach = 0x0800 + Add, //0x810,
    /// <summary>
    /// The specified entity has been deleted (irreversably) from the EntityManager.
    /// </summary>
    Delete = 0x0400,
  }
}
