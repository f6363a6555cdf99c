using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Provides information for the <see cref="EntityManager.EntitySaving"/>
  /// </summary>
  public class EntitySavingEventArgs : CancelEventArgs {

    internal EntitySavingEventArgs(SaveWorkState workState)
      : base() {
      _workState = workState;

    }

    /// <summary>
    /// The list of entities to be saved. This list is modifiable, and modifications will be reflected in the actual save.
    /// If an an added entity is not in this list at the completion of the save process, then it does not become attached.
    /// </summary>
    public IList<Object> Entities {
      get {
        if (_entities == null) {
          // Built lazily from a copy of the wrapped entities, so work state is untouched until
          // EntityWrappers is read.
          _entities = new SavingEntitiesCollection(_workState.EntityWrappers.Select(w => w.Entity).ToList());
        }
        return _entities;
      }
    }

    // internal accessor to get the entityWrappers after event is fired.
    internal IList<EntityWrapper> EntityWrappers {
      get {
        // Rewraps only when a handler changed the list; otherwise the original wrappers are
        // returned as they are.
        return (_entities != null && _entities.Modified)
          ? EntityWrapper.WrapAll(_entities).ToList()
          : _workState.EntityWrappers;
      }
    }

    private SavingEntitiesCollection _entities;
    private SaveWorkState _workState;
  }

  /// <summary>
  /// Provides information for the <see cref="EntityManager.EntitySaved"/>
  /// </summary>
  public class EntitySavedEventArgs : AsyncEventArgs<SaveResult> {

    internal EntitySavedEventArgs(SaveWorkState saveworkstate, Object userState)
      : base(userState) {
      SaveWorkState = saveworkstate;
    }

    internal EntitySavedEventArgs(AsyncWorkState asyncworkState, SaveWorkState saveworkstate)
      : base(asyncworkState, null) {
      SaveWorkState = saveworkstate;
    }

    internal static EntitySavedEventArgs ToSyncEventArgs(SaveWorkState saveWorkState) {
      // Rebuilds async state from the finished save so synchronous callers get the same cancel,
      // error and handled flags.
      var asyncWorkState = new AsyncWorkState(
        saveWorkState.Exception,
        saveWorkState.SaveStatus.WasCancelled(),
        saveWorkState.CompletedNormally,
        true,
        (saveWorkState.SaveStatus == SaveStatus.ExceptionHandled));
      // The constructor's null is the work state, not the user state; that overload also sets
      // SaveWorkState, which the initializer sets again.
      return new EntitySavedEventArgs(asyncWorkState, null) { SaveWorkState = saveWorkState };
    }

    // for subclasses
    internal EntitySavedEventArgs(AsyncWorkState workState, Object userState)
      : base(workState, userState) {
    }

    /// <summary>
    /// The collection of entities that were saved. If an exception occurred, this may be null.
    /// </summary>
    public IList<Object> Entities {
      get {
        // Null when the save produced no result, for example after an exception.
        return (SaveResult != null) ? SaveResult.SavedEntities : null;
      }
    }

    /// <summary>
    /// The <see cref="SaveResult" /> related to this save.
    /// </summary>
    public SaveResult SaveResult {
      get {
        return SaveWorkState.SaveResult;
      }
    }

    /// <summary>
    /// The <see cref="EntityManagerSaveException" /> related to this save.
    /// </summary>
    public EntityManagerSaveException Exception {
      get {
        return SaveWorkState.Exception;
      }
    }

    internal SaveWorkState SaveWorkState { get; set; }

  }

  // returned lists are modified and then used during the save.
  internal class SavingEntitiesCollection : Collection<Object> {

    public SavingEntitiesCollection(IList<Object> entities) : base(entities) {
      // The base constructor wraps the list without calling InsertItem, so the initial contents
      // never count as a change.
      Modified = false;
    }

    public Boolean Modified { get; private set; }

    /// <summary>
    /// Each override sets Modified after the base call, so a base call that throws leaves the flag
    /// unchanged.
    /// </summary>
    protected override void InsertItem(int index, Object newItem) {
      base.InsertItem(index, newItem);
      Modified = true;
    }

    protected override void SetItem(int index, Object newItem) {
      base.SetItem(index, newItem);
      Modified = true;
    }

    protected override void RemoveItem(int index) {
      base.RemoveItem(index);
      Modified = true;
    }

    protected override void ClearItems() {
      base.ClearItems();
      Modified = true;
    }



  }
}
