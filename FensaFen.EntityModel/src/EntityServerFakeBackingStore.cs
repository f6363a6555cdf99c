/*
 * Keeps in-memory entity caches, one per composition context name, that stand in for a data store,
 * and lets a client read, clear, save and restore them either in-process or through a server
 * method call. Local owns each cache as a lazily created, cache-only EntityManager, guarded by a
 * per-instance lock. Remote and the async base never touch that cache directly: they call
 * InvokeServerMethod or InvokeServerMethodAsync, naming this class and its static Invoke, with the
 * context name and an operation name ahead of the operation's own arguments. Invoke unpacks those
 * arguments and dispatches to Local.GetInstance for that context. Local and Remote instances live
 * in static dictionaries keyed by context name, so the same name yields the same object until
 * RemoveInstance drops it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FensaFen.Core;
using System.Dynamic;
using System.IO;
using System.Security.Principal;
using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Container for the two store kinds and the Invoke entry point; the outer class declares no
  /// fields of its own.
  /// </summary>
  public class EntityServerFakeBackingStore {
    /// <summary>
    /// Shared asynchronous API: every public method turns into one InvokeServerMethodAsync call
    /// through ExecuteAsync, using whatever EntityManager the subclass supplies.
    /// </summary>
    public abstract class AsyncBackingStore {
      /// <summary>
      /// These two strings name this outer class and its static Invoke, so each server call from
      /// ExecuteAsync or Remote.Execute lands in Invoke; renaming either without updating them
      /// breaks all such calls.
      /// </summary>
      internal const string RsmTypeName = "FensaFen.EntityModel.EntityServerFakeBackingStore, FensaFen.EntityModel";
      internal const string RsmMethodName = "Invoke";

      internal abstract EntityManager EntityManager { get; }

      /// <summary>
      /// Set once by the Local or Remote constructor; it is used to build the EntityManager and is
      /// also sent as args[0], which Invoke uses to choose the Local instance.
      /// </summary>
      public string CompositionContextName { get; protected set; }

      public InvokeServerMethodOperation ClearAsync( Action<InvokeServerMethodOperation> onCompletedAction) {
        return ExecuteAsync("Clear", onCompletedAction);
      }

      public InvokeServerMethodOperation GetEntityCacheStateAsync(Action<InvokeServerMethodOperation> onCompletedAction) {
        return ExecuteAsync("GetEntityCacheState", onCompletedAction);
      }

      public InvokeServerMethodOperation SaveAsync(string fileName, Action<InvokeServerMethodOperation> onCompletedAction) {
        // The returned operation is the fetch; the file is written only later, inside this
        // callback, so the file is not guaranteed to exist when SaveAsync returns.
        var op = GetEntityCacheStateAsync(op1 => {
          if (!op1.HasError) {
            var ecs = (EntityCacheState)op1.Result;
            ecs.Save(fileName);
          }
          // Called even when op1 carries an error; the save is skipped then, so the caller still
          // receives the failed operation.
          onCompletedAction(op1);
        });
        return op;
      }

      /// <summary>
      /// useBinaryFormat is passed to Save, so the stream is written in the requested format.
      /// </summary>
      public InvokeServerMethodOperation SaveAsync(Stream stream, bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null) {
        // Unlike the file overload, onCompletedAction may be null here and is then simply not
        // called.
        var op = GetEntityCacheStateAsync(op1 => {
          if (!op1.HasError) {
            var ecs = (EntityCacheState)op1.Result;
            ecs.Save(stream, useBinaryFormat: useBinaryFormat);
          }
          if (onCompletedAction != null) {
            onCompletedAction(op1);
          }
        });
        return op;
      }

      public InvokeServerMethodOperation RestoreAsync(string fileName, bool shouldReplace, MergeStrategy mergeStrategy, Action<InvokeServerMethodOperation> onCompletedAction) {
        // The file is read synchronously on the calling thread; only the server-side restore is
        // asynchronous.
        var ecs = EntityCacheState.Restore(fileName);
        return RestoreAsync(ecs, shouldReplace, mergeStrategy, onCompletedAction);
      }

      public InvokeServerMethodOperation RestoreAsync(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null) {
        var ecs = EntityCacheState.Restore(stream, useBinaryFormat: useBinaryFormat);
        return RestoreAsync(ecs, shouldReplace, mergeStrategy, onCompletedAction);
      }

      public InvokeServerMethodOperation RestoreAsync(EntityCacheState entityCacheState, bool shouldReplace,
            MergeStrategy mergeStrategy, Action<InvokeServerMethodOperation> onCompletedAction) {

        // The order here must match Invoke, which reads the state at args[2], shouldReplace at
        // args[3] and mergeStrategy at args[4].
        return ExecuteAsync("Restore", onCompletedAction, entityCacheState, shouldReplace, mergeStrategy);
      }

      /// <summary>
      /// Applies async to the EntityManager.InvokeServerMethod element.
      /// </summary>
      private InvokeServerMethodOperation ExecuteAsync(string methodName, Action<InvokeServerMethodOperation> onCompletedAction, params object[] args) {
        var em = EntityManager;
        // For context "Ctx", ClearAsync sends ["Ctx", "Clear"] and RestoreAsync sends ["Ctx",
        // "Restore", state, shouldReplace, mergeStrategy].
        var args2 = new List<object> { //
          CompositionContextName, methodName }.Concat(args).ToArray();
        var memberOp = em.InvokeServerMethodAsync(RsmTypeName, RsmMethodName, onCompletedAction, Guid.NewGuid(), args2);
        return memberOp;
      }

    }

    /// <summary>
    /// Holds the actual cache; each member that reads or replaces _entityManager does so under
    /// _lock, so concurrent calls for one context run one at a time.
    /// </summary>
    public class Local : AsyncBackingStore, IEntityServerFakeBackingStore {
      private static object __mapLock = new object();
      /// <summary>
      /// Shared by all Local instances; __mapLock guards only this map, not any instance's cache.
      /// </summary>
      private static Dictionary<string, Local> __map = new Dictionary<string, Local>();

      private Local(String compositionContextName) {
        CompositionContextName = compositionContextName;
      }

      internal override EntityManager EntityManager {
        get {
          lock (_lock) {
            // Clear sets the field back to null, so the next access here builds a fresh, empty
            // EntityManager whose default query strategy reads only the cache.
            if (_entityManager == null) {
              _entityManager = new EntityManager(false, null, EntityServiceOption.UseDefaultService, compositionContextName: CompositionContextName) {
                DefaultQueryStrategy = QueryStrategy.CacheOnly, AuthorizedThreadId = null
              };
            }
            return _entityManager;
          }
        }
      }

      /// <summary>
      /// Repeated calls with the same name return the same instance; a null name makes the
      /// Dictionary lookup throw ArgumentNullException.
      /// </summary>
      public static IEntityServerFakeBackingStore GetInstance(string compositionContextName) {
        lock (__mapLock) {
          Local instance;
          if (!__map.TryGetValue(compositionContextName, out instance)) {
            instance = new Local(compositionContextName);
            __map[compositionContextName] = instance;
          }
          return instance;
        }
      }

      /// <summary>
      /// Only drops the map entry: references already held stay usable, while the next GetInstance
      /// for that name creates a new, empty store.
      /// </summary>
      public static bool RemoveInstance(string compositionContextName) {
        lock (__mapLock) {
          if (__map.ContainsKey(compositionContextName)) {
            __map.Remove(compositionContextName);
            return true;
          } else {
            return false;
          }
        }
      }

      private object _lock = new object();
      private EntityManager _entityManager;

      public void Clear() {
        // The EntityManager is discarded rather than emptied; EntityManager rebuilds it on next
        // use. C# lock is reentrant, so that property can take _lock again while a caller holds
        // it.
        lock (_lock) {
          _entityManager = null;
        }
      }

      public void Remove() {
        RemoveInstance(CompositionContextName);
      }

      public EntityCacheState GetEntityCacheState() {
        lock (_lock) {
          var cacheState = this.EntityManager.CacheStateManager.GetCacheState();
          return cacheState;
        }
      }

      public void Save(string fileName) {
        lock (_lock) {
          this.EntityManager.CacheStateManager.SaveCacheState(fileName);
        }
      }

      public void Save(Stream stream, bool useBinaryFormat = true) {
        lock (_lock) {
          this.EntityManager.CacheStateManager.SaveCacheState(stream, useBinaryFormat: useBinaryFormat);
        }
      }

      public void Restore(string fileName, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        lock (_lock) {
          // With shouldReplace the cache is emptied first; otherwise the restored entities are
          // combined with the existing ones under mergeStrategy.
          if (shouldReplace) {
            this.EntityManager.Clear();
          }
          var rs = new RestoreStrategy(false, false, mergeStrategy);
          this.EntityManager.CacheStateManager.RestoreCacheState(fileName, rs);
          // Accepting changes afterwards keeps restored entities from remaining in an added or
          // modified state.
          this.EntityManager.AcceptChanges();
        }
      }

      public void Restore(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true) {
        lock (_lock) {
          if (shouldReplace) {
            this.EntityManager.Clear();
          }
          var rs = new RestoreStrategy(false, false, mergeStrategy);
          this.EntityManager.CacheStateManager.RestoreCacheState(stream: stream, strategy: rs, useBinaryFormat: useBinaryFormat);
          this.EntityManager.AcceptChanges();
        }
      }

      public void Restore(EntityCacheState entityCacheState, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        lock (_lock) {
          if (shouldReplace) {
            this.EntityManager.Clear();
          }
          var rs = new RestoreStrategy(false, false, mergeStrategy);
          this.EntityManager.CacheStateManager.RestoreCacheState(entityCacheState, rs);
          this.EntityManager.AcceptChanges();
        }

      }
    }

    /// <summary>
    /// Synchronous client for the server's Local store: Save and Restore convert between files or
    /// streams and EntityCacheState on the client, and only the state object crosses to the server.
    /// </summary>
    public class Remote : AsyncBackingStore, IEntityServerFakeBackingStore {
      private static object _lock = new object();
      private static object __mapLock = new object();
      private static Dictionary<string, Remote> __map = new Dictionary<string, Remote>();

      public static IEntityServerFakeBackingStore GetInstance(String compositionContextName) {
        lock (__mapLock) {
          Remote instance;
          if (!__map.TryGetValue(compositionContextName, out instance)) {
            instance = new Remote(compositionContextName);
            __map[compositionContextName] = instance;
          }
          return instance;
        }
      }

      public static bool RemoveInstance(string compositionContextName) {
        lock (__mapLock) {
          if (__map.ContainsKey(compositionContextName)) {
            __map.Remove(compositionContextName);
            return true;
          } else {
            return false;
          }
        }
      }

      private EntityManager _entityManager;

      private Remote(string compositionContextName) {
        CompositionContextName = compositionContextName;
      }

      public void Clear() {
        // Each public method first throws NotSupportedException when FensaFenConfig.IsSilverlight
        // is set; there only the async methods inherited from AsyncBackingStore can be used.
        AsyncErrorIfSilverlight();
        Execute("Clear");
      }

      public void Remove() {
        RemoveInstance(CompositionContextName);
      }

      public EntityCacheState GetEntityCacheState() {
        AsyncErrorIfSilverlight();
        var ecs = Execute("GetEntityCacheState");
        return (EntityCacheState)ecs;
      }

      public void Save(string fileName) {
        AsyncErrorIfSilverlight();
        var ecs = GetEntityCacheState();
        ecs.Save(fileName);
      }

      public void Save(Stream stream, bool useBinaryFormat = true) {
        AsyncErrorIfSilverlight();
        var ecs = GetEntityCacheState();
        ecs.Save(stream, useBinaryFormat: useBinaryFormat);
      }

      public void Restore(string fileName, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        AsyncErrorIfSilverlight();
        var ecs = EntityCacheState.Restore(fileName);
        Restore(ecs, shouldReplace, mergeStrategy);
      }

      public void Restore(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true) {
        AsyncErrorIfSilverlight();
        var ecs = EntityCacheState.Restore(stream, useBinaryFormat: useBinaryFormat);
        Restore(ecs, shouldReplace, mergeStrategy);
      }

      public void Restore(EntityCacheState entityCacheState, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        AsyncErrorIfSilverlight();
        Execute("Restore", entityCacheState, shouldReplace, mergeStrategy);
      }

      #region Protected/internal Methods 

      internal override EntityManager EntityManager {
        get {
          lock (_lock) {
            if (_entityManager == null) {
              // Unlike Local, this passes true as the first constructor argument and sets no
              // cache-only query strategy.
              _entityManager = new EntityManager(true, null, EntityServiceOption.UseDefaultService, compositionContextName: CompositionContextName) {
                AuthorizedThreadId = null
              };
            }
            return _entityManager;
          }
        }
      }
      #endregion

      /// <summary>
      /// Same argument layout as ExecuteAsync, but blocks and returns Invoke's result: the
      /// EntityCacheState for GetEntityCacheState, null for the other operations.
      /// </summary>
      private object Execute(string methodName, params object[] args) {
        var em = EntityManager;
        object[] args2 = (new List<object> { //
          CompositionContextName, methodName }).Concat(args).ToArray();
        return em.InvokeServerMethod(RsmTypeName, RsmMethodName, args2);
      }

      private void AsyncErrorIfSilverlight() {
        if (FensaFenConfig.IsSilverlight) {
          throw new NotSupportedException("EntityServerFakeBackingStore.Remote methods in Silverlight must be executed asynchronously.");
        }
      }
    }


    [AllowRpc]
    public static object Invoke(IPrincipal p, EntityManager em, object[] args) {
      var compositionContextName = (string)args[0];
      var methodName = (string)args[1];
      // Method names match case-insensitively, so "clear" and "Clear" both work; any other name
      // throws InvalidOperationException.
      if (methodName.Equals("Clear", StringComparison.OrdinalIgnoreCase)) {
        // Always works on Local, so the cache lives in the process that runs Invoke, whichever
        // store kind made the call.
        Local.GetInstance(compositionContextName).Clear();
      } else if (methodName.Equals("GetEntityCacheState", StringComparison.OrdinalIgnoreCase)) {
        return Local.GetInstance(compositionContextName).GetEntityCacheState();
      } else if (methodName.Equals("Restore", StringComparison.OrdinalIgnoreCase)) {
        var ecs = (EntityCacheState)args[2];
        var shouldReplace = (bool)args[3];
        var mergeStrategy = (MergeStrategy)args[4];
        Local.GetInstance(compositionContextName).Restore(ecs, shouldReplace, mergeStrategy);
      } else {
        throw new InvalidOperationException("Local backing store - Unable to locate method: " + methodName);
      }
      return null;
    }


  }
}
