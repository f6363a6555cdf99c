/*
 * Tracks an asynchronous save. The SaveWorkState and user state are packed into
 * EntitySavedEventArgs, and Entities, SaveResult and Exception all read back from those args.
 */
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel
{
  public class EntitySaveOperation : BaseOperation<EntitySavedEventArgs, EntitySaveOperation> {
    public EntitySaveOperation(SaveWorkState saveWorkState, object userState, System.Action<EntitySaveOperation> callback) 
      : this (callback, new EntitySavedEventArgs(saveWorkState, userState)) {
    }

    /// <summary>
    /// Lets callers supply prebuilt EntitySavedEventArgs; the Obsolete mark only raises a compiler
    /// warning.
    /// </summary>
    [Obsolete("For Faking only, not obsolete")]
    internal EntitySaveOperation(System.Action<EntitySaveOperation> callback, EntitySavedEventArgs args): base(callback, args) {
    }
    
    public IList<object> Entities {
      get { return TypedEventArgs.Entities; }
    }

    public SaveResult SaveResult {
      get { return TypedEventArgs.SaveResult; }
    }

    public EntityManagerSaveException Exception {
      get { return TypedEventArgs.Exception; }
    }
  }
}
