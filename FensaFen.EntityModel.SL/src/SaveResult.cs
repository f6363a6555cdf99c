using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A collection of results obtained from the method <see cref="EntityManager.SaveChanges()"/>.
  /// </summary>
  public class SaveResult {

    internal SaveResult(SaveWorkState workState) {
      this._workState = workState;
    }

    /// <summary>
    /// Gets the <see cref="SaveStatus"/>.
    /// </summary>
    /// <value>The save status.</value>
    public SaveStatus SaveStatus {
      get {
        return _workState.SaveStatus;
      }
    }

    /// <summary>
    /// Gets a list of the entities that were saved.
    /// </summary>
    /// <value>The entities.</value>
    public IList<object> SavedEntities {
      get {
        // Built once and cached. When no wrappers were saved, the result is an empty list rather
        // than null.
        if (_entities == null) {
          var wrappers = _workState.EntityWrappersSaved;
          if (wrappers == null) {
            _entities = Enumerable.Empty<object>().ToList();
          } else {
            _entities = wrappers.Select(w => w.Entity).ToList();
          }
        }
        return _entities;
      }
    }

    /// <summary>
    /// Gets the exception that was handled during <see cref="EntityManager.SaveChanges()"/>.
    /// </summary>
    /// <value>The handled error, if any.</value>
    public EntityManagerSaveException HandledException {
      get {
        return this._workState.Exception;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the save was neither cancelled nor ended in a handled exception.
    /// </summary>
    /// <value><c>true</c> if the save was completed; otherwise, <c>false</c>.</value>
    public bool Ok {
      get {
        // A cancelled save, or one whose exception was handled, is never Ok.
        if (this.WasCancelled || this.WasExceptionHandled) {
          return false;
        } else {
          return true;
        }
      }
    }

    /// <summary>
    /// A collection of all temporary ids encountered during the course of 
    /// the save operation and the id that was used to replace it. 
    /// </summary>
    public UniqueIdMap TemporaryIdMap {
      get {
        // Each call builds a new map that wraps the work state's map.
        return new UniqueIdMap(new UniqueIdMap[] { this._workState.TempIdMap });
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents the status of the current save operation.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents the current save status.
    /// </returns>
    public override string ToString() {
      if (Ok) {
        return "Ok - " + this.SaveStatus;
      } else {
        return "Not Ok - " + this.SaveStatus;
      }
    }

    /// <summary>
    /// Gets a value indicating whether the most recent save was cancelled.
    /// </summary>
    /// <value><c>true</c> if the most recent save was canceled; otherwise, <c>false</c>.</value>
    public bool WasCancelled {
      get {
        return this.SaveStatus.WasCancelled();
      }
    }

    /// <summary>
    /// Gets a value indicating whether an exception was handled during the most recent save.
    /// </summary>
    /// <value><c>true</c> if an exception was handled; otherwise, <c>false</c>.</value>
    public bool WasExceptionHandled {
      get {
        return this.SaveStatus.WasExceptionHandled();
      }
    }

    private IList<object> _entities;
    private SaveWorkState _workState;

  }
}
