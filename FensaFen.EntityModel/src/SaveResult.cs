/*
 * Wraps a SaveWorkState. Status, handled exception and temporary id map are read from the work
 * state on each access. The list of saved entities is built once, on first access, and then
 * cached. Ok is false when the status reports a cancellation or a handled exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  public class SaveResult {
    internal SaveResult(SaveWorkState workState) {
      _workState = workState;
    }

    private IList<Object> _entities;
    private SaveWorkState _workState;

    public SaveStatus SaveStatus {
      get {
        return _workState.SaveStatus;
      }
    }

    public IList<Object> SavedEntities {
      get {
        if (_entities == null) {
          var wrappers = _workState.EntityWrappersSaved;
          // With no saved wrappers the result is an empty list rather than null, and that empty
          // list is cached too.
          if (wrappers == null) {
            _entities = new List<object>().ToList();
          } else {
            _entities =
               _workState.EntityWrappersSaved.Select(w => w.Entity).ToList();
          }
        }
        return _entities;
      }
    }

    public EntityManagerSaveException HandledException {
      get {
        return _workState.Exception;
      }
    }



    public bool Ok {
      get {
        if (WasCancelled || WasExceptionHandled) return false;
        return true;
      }
    }

    public UniqueIdMap TemporaryIdMap {
      get {
        // Each call builds a new map around the work state's single temp id map.
        return new UniqueIdMap( new UniqueIdMap[] { _workState.TempIdMap });
      }
    }

    public override string ToString() {
      return (Ok ? "Ok - " : "Not Ok - ") + this.SaveStatus.ToString();
    }

    public bool WasCancelled {
      get {
        return SaveStatus.WasCancelled();
      }
    }

    public bool WasExceptionHandled {
      get {
        return SaveStatus.WasExceptionHandled();
      }
    }

  }
}
