using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides entity data for a saving Entity event.
  /// </summary>
  public class EntitySavingEventArgs : CancelEventArgs {

    /// <summary>
    /// Initializes a new instance of the <see cref="EntitySavingEventArgs" /> class.
    /// </summary>
    /// <param name="workState">State of the work.</param>
    internal EntitySavingEventArgs(SaveWorkState workState) {
      _workState = workState;
    }

    private SavingEntitiesCollection _entities;
    private SaveWorkState _workState;

    /// <summary>
    /// Gets the entities that are being saved. In the <see cref="EntityManager.Saving"/> event handler, this collection may be 
    /// modified to exclude or replace entities before the save is actually  performed.
    /// </summary>
    public IList<object> Entities {
      get {
        if (_entities == null) {
          // The snapshot is built lazily on first access. Until a handler reads Entities, the
          // original wrappers are used unchanged.
          _entities = new SavingEntitiesCollection(_workState.EntityWrappers.Select(w => w.Entity).Cast<Object>().
            ToList());
        }
        return _entities;
      }
    }

    internal IList<EntityAspect> EntityWrappers {
      get {
        // Re-wrapping happens only when a handler actually changed the list. Reading it without
        // editing keeps the original wrappers.
        if (_entities != null && _entities.Modified) {
          return EntityAspect.WrapAll(_entities).ToList();
        } 
        else {
          return _workState.EntityWrappers;
        }
      }
    }

  }

  /// <summary>
  /// Provides entity data for a saved Entity event.
  /// </summary>
  public class EntitySavedEventArgs : AsyncEventArgs<SaveResult> {
    internal EntitySavedEventArgs(SaveWorkState saveworkstate, object userState) : base(userState) {
      SaveWorkState = saveworkstate;
    }

    internal EntitySavedEventArgs(AsyncEventArgs.AsyncWorkState asyncworkState, SaveWorkState saveworkstate)
      : base(asyncworkState, (object)null) {
      SaveWorkState = saveworkstate;
    }

    internal static EntitySavedEventArgs ToSyncEventArgs(SaveWorkState saveWorkState) {
      // The sync path builds the async state from the save's own outcome. The last flag marks
      // whether the save status was ExceptionHandled.
      var ws = new AsyncEventArgs.AsyncWorkState(saveWorkState.Exception, saveWorkState.SaveStatus.WasCancelled(),
        saveWorkState.CompletedNormally, true, saveWorkState.SaveStatus == SaveStatus.ExceptionHandled);
      // The constructor is given a null work state, and the property is set straight after.
      // Entities, SaveResult and Exception all read through SaveWorkState.
      return new EntitySavedEventArgs(ws, (SaveWorkState)null) { SaveWorkState = saveWorkState };
    }

    /// <summary>
    /// This overload leaves SaveWorkState unset, so SaveResult, Entities and Exception need it
    /// assigned before use.
    /// </summary>
    internal EntitySavedEventArgs(AsyncEventArgs.AsyncWorkState workState, Object  userState) : base(workState, userState) { }

    /// <summary>
    /// Gets the entities that were saved.
    /// </summary>
    public IList<Object> Entities {
      get {
        // Entities is null when there is no SaveResult, for example after a failed save.
        if (SaveResult != null) {
          return SaveResult.SavedEntities;
        } else {
          return null;
        }
      }
    }

    /// <summary>
    /// Gets the save result.
    /// </summary>
    public SaveResult SaveResult {
      get {
        return SaveWorkState.SaveResult;
      }
    }

    /// <summary>
    /// Gets the exception thrown during a failed save, if any.
    /// </summary>
    public EntityManagerSaveException Exception {
      get {
        return SaveWorkState.Exception;
      }
    }

    internal SaveWorkState SaveWorkState { get; set; }
  }


  /// <summary>
  /// Wrapper for <see cref="System.Collections.ObjectModel.Collection{T}"/> for providing a Modified flag that is used in the Saving event.
  /// </summary>
  internal class SavingEntitiesCollection : System.Collections.ObjectModel.Collection<Object> {

    /// <summary>
    /// Initializes a new instance of the <see cref="SavingEntitiesCollection"/> class.
    /// </summary>
    /// <param name="entities">The entities.</param>
    public SavingEntitiesCollection(IList<Object> entities)
      : base(entities) {
      // Filling the collection through the base constructor does not go through InsertItem, so the
      // initial contents do not count as a change.
      this.Modified = false;
    }

    /// <summary>
    /// Gets a value indicating whether the <see cref="SavingEntitiesCollection" /> has been modified.
    /// </summary>
    public bool Modified { get; private set; }

    /// <summary>
    /// Inserts the item.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="newItem">The new item.</param>
    protected override void InsertItem(int index, Object newItem) {
      base.InsertItem(index, newItem);
      // Every insert, replace, remove or clear sets Modified, even when the net contents end up
      // unchanged. Once set, Modified is never reset.
      Modified = true;
    }

    /// <summary>
    /// Sets the item.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <param name="newItem">The new item.</param>
    protected override void SetItem(int index, Object newItem) {
      base.SetItem(index, newItem);
      Modified = true;
    }

    /// <summary>
    /// Removes the item.
    /// </summary>
    /// <param name="index">The index.</param>
    protected override void RemoveItem(int index) {
      base.RemoveItem(index);
      Modified = true;
    }

    /// <summary>
    /// Clears the items.
    /// </summary>
    protected override void ClearItems() {
      base.ClearItems();
      Modified = true;
    }
  }

}
