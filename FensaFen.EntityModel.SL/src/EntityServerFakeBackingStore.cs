using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contains methods reponsible for returning access to the internal instances of backing store CompositionContext dictionaries.
  /// </summary>
  /// <remarks>
  /// <div class="icon-clarify-text-1">
  /// You normally do not work with the EntityServerFakeBackingStore class directly. It exists and is required by the wiring of the
  /// fake backing store components of the data service. This class is very internal in nature.
  /// </div>
  /// </remarks>
  public class EntityServerFakeBackingStore {

    /// <summary>
    /// Base backing store class for accessing backing stores' EntityManagers, internals, and keeping CompositionContextName.
    /// </summary>
    /// <remarks>
    /// Use the 'Async' suffixed versions of methods in Silverlight or other async platform.
    /// </remarks>
    public abstract class AsyncBackingStore {
      /// <summary>
      /// The server-side type and method that every remote call goes through; ExecuteAsync passes
      /// the real operation name as an argument.
      /// </summary>
      internal const string RsmMethodName = "Invoke";
      internal const string RsmTypeName = "FensaFen.EntityModel.EntityServerFakeBackingStore, FensaFen.EntityModel";

      /// <summary>
      /// Gets the name of the composition context used by the fake backing store.
      /// </summary>
      /// <value>The name of the composition context used by the fake backing store.</value>
      public string CompositionContextName {
        get;
        protected set;
      }

      /// <summary>
      /// The EntityManager instance held by the back store.
      /// </summary>
      internal abstract EntityManager EntityManager { get; }

      #region Asynchronous methods of IEntityServerFakeBackingStore

      /// <summary>
      /// Clear all entities out of the fake backing store.
      /// </summary>
      /// <param name="onCompletedAction">The action to call when operation completes.</param>
      public InvokeServerMethodOperation ClearAsync(Action<InvokeServerMethodOperation> onCompletedAction) {
        return ExecuteAsync("Clear", onCompletedAction);
      }

      /// <summary>
      /// Gets the current cache state.
      /// </summary>
      /// <param name="onCompletedAction">The action completed.</param>
      public InvokeServerMethodOperation GetEntityCacheStateAsync(Action<InvokeServerMethodOperation> onCompletedAction) {
        return ExecuteAsync("GetEntityCacheState", onCompletedAction);
      }

      /// <summary>
      /// Asynchronously saves the fake backing store to a file.
      /// </summary>
      /// <param name="fileName">Name of the file.</param>
      /// <param name="onCompletedAction">Provides the action the fires when the operation completes.</param>
      /// <returns>InvokeServerMethodOperation</returns>
      public InvokeServerMethodOperation SaveAsync(string fileName, Action<InvokeServerMethodOperation> onCompletedAction) {
        // The file is written in the completion callback, after the cache state arrives.
        // onCompletedAction must be non-null here, because it is called without a check.
        var operation = GetEntityCacheStateAsync(
          op => {
            if (!op.HasError) {
              var entityCacheState = (EntityCacheState)op.Result;
              entityCacheState.Save(fileName);
            }
            onCompletedAction(op);
          });
        return operation;
      }

      /// <summary>
      /// Asynchronously saves the fake backing store to a stream.
      /// </summary>
      /// <param name="stream">The stream to which the cache should be saved (eg, was created over a file or isolated storage file).</param>
      /// <param name="useBinaryFormat">if set to <c>true</c> [use binary format].</param>
      /// <param name="onCompletedAction">The action that fires when the operation completes.</param>
      public InvokeServerMethodOperation SaveAsync(Stream stream, bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null) {
        var operation = GetEntityCacheStateAsync(
          op => {
            if (!op.HasError) {
              var entityCacheState = (EntityCacheState)op.Result;
              // The stream is closed after saving; callers must not reuse it.
              entityCacheState.Save(stream, shouldCloseStream: true, useBinaryFormat: useBinaryFormat);
            }
            if (onCompletedAction != null) onCompletedAction(op);
          });
        return operation;
      }

      /// <summary>
      /// Restores the asynchronous fake backing store from the specified file.
      /// </summary>
      /// <param name="fileName">Name of the file.</param>
      /// <param name="shouldReplace">if set to <c>true</c> [should replace].</param>
      /// <param name="mergeStrategy">The merge strategy.</param>
      /// <param name="onCompletedAction">The action to perform on the completion of each method call asynchronoously.</param>
      /// <returns>InvokeServerMethodOperation</returns>
      public InvokeServerMethodOperation RestoreAsync(string fileName, bool shouldReplace, MergeStrategy mergeStrategy, Action<InvokeServerMethodOperation> onCompletedAction) {
        // The file is read synchronously, before any request is sent, so read errors throw from
        // this call.
        EntityCacheState entityCacheState = EntityCacheState.Restore(fileName);
        return RestoreAsync(entityCacheState, shouldReplace, mergeStrategy, onCompletedAction);
      }

      /// <summary>
      /// Restores asynchronous fake backing store from the specified stream.
      /// </summary>
      /// <param name="stream">The stream.</param>
      /// <param name="shouldReplace">if set to <c>true</c> if Replacing the backing store otherwise Merging.</param>
      /// <param name="mergeStrategy">Only used to merge.  Otherwise ignored.  
      /// <remarks>The merge strategy controls how a merge should be handled if Merging the backing store with the incoming entities.</remarks></param>
      /// <param name="useBinaryFormat">if set to <c>true</c> Serializing the backing store as binary otherwise SOAP.</param>
      /// <param name="onCompletedAction">The callback action that fires when the method completes.</param>
      /// <returns>InvokeServerMethodOperation</returns>
      public InvokeServerMethodOperation RestoreAsync(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
        bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null) {
        // The stream is closed once it has been read.
        EntityCacheState entityCacheState = EntityCacheState.Restore(stream, shouldCloseStream: true, useBinaryFormat: useBinaryFormat);
        return RestoreAsync(entityCacheState, shouldReplace, mergeStrategy, onCompletedAction);
      }

      /// <summary>
      /// Restores asynchronous fake backing store from the specified entity cache state.
      /// </summary>
      /// <param name="entityCacheState">State of the entity cache.</param>
      /// <param name="shouldReplace">if set to <c>true</c> if replace the entity cache otherwise merge.
      /// <remarks>The merge strategy controls how a merge should be handled if Merging the backing store with the incoming entities.</remarks></param>
      /// <param name="mergeStrategy">Only used to merge.  Otherwise ignored.</param>
      /// <param name="onCompletedAction">The callback action that fires when the method completes.</param>
      /// <returns>InvokeServerMethodOperation</returns>
      public InvokeServerMethodOperation RestoreAsync(EntityCacheState entityCacheState, bool shouldReplace, MergeStrategy mergeStrategy, Action<InvokeServerMethodOperation> onCompletedAction) {
        // The argument order must match what ExecuteAsync appends after the context and method
        // names.
        return ExecuteAsync("Restore", onCompletedAction, entityCacheState, shouldReplace, mergeStrategy);
      }

      #endregion

      #region Private methods

      private InvokeServerMethodOperation ExecuteAsync(string methodName, Action<InvokeServerMethodOperation> onCompletedAction, params object[] args) {
        var entityMgr = EntityManager;
        // The argument array is the context name, then the method name, then the caller's
        // arguments. For Restore that is [contextName, "Restore", state, shouldReplace,
        // mergeStrategy].
        var invokeServerMethodArgs = new List<object>() { CompositionContextName, methodName } .Concat(args).ToArray();
        // A fresh Guid is passed with every call.
        var asyncInvokeOperation = entityMgr.InvokeServerMethodAsync(RsmTypeName, RsmMethodName, onCompletedAction, Guid.NewGuid(), invokeServerMethodArgs);
        return asyncInvokeOperation;
      }

      #endregion
    }

    /// <summary>
    /// Implements IEntityServerFakeBackingStore remote (DataService accessible) backing store.
    /// </summary>
    public class Remote : AsyncBackingStore, IEntityServerFakeBackingStore {
      private EntityManager _entityManager;

      /// <summary>
      /// Returns a singleton instance of Remote DataService accessible IEntityServerFakeBackingStore for the specified composition context.
      /// </summary>
      /// <param name="compositionContextName">Composition context name.</param>
      /// <returns>IEntityServerFakeBackingStore.</returns>
      public static IEntityServerFakeBackingStore GetInstance(string compositionContextName) {
          // Returns one instance per context name; the lock ensures concurrent callers get the
          // same one. A null name makes the dictionary throw.
          Remote instance;
          lock (__mapLock) {
            if (!__map.TryGetValue(compositionContextName, out instance)) {
              instance = new Remote(compositionContextName);
              __map[compositionContextName] = instance;
            }
          }
          return instance;
        }

      /// <summary>
      /// Removes the named Remote DataService accessible IEntityServerFakeBackingStore instance if defined.
      /// </summary>
      /// <param name="compositionContextName">Composition context name.</param>
      /// <returns>True if successful.</returns>
      public static bool RemoveInstance(string compositionContextName) {
        // After removal, the next GetInstance for that name creates a new instance.
        lock (__mapLock) {
          if (__map.ContainsKey(compositionContextName)) {
            __map.Remove(compositionContextName);
            return true;
          }
          else return false;
        }
      }

      /// <summary>
      /// Private, so instances are created only through GetInstance and stay registered in the map.
      /// </summary>
      private Remote(string compositionContextName) {
        CompositionContextName = compositionContextName;
      }

      #region Methods required by IEntityServerFakeBackingStore

      /// <summary>
      /// Clear all entities out of the fake backing store.
      /// </summary>
      public void Clear() {
        // Each synchronous member throws first in Silverlight, so nothing runs there; only the
        // Async methods can be used.
        AsyncErrorIfSilverlight();
        Execute("Clear");
      }
      
      /// <summary>
      /// Removes this instance from the collection of Remote IEntityServerFakeBackingStore instances.
      /// </summary>
      public void Remove() {
        // Only drops the instance from the map; the store's contents are untouched.
        Remote.RemoveInstance(CompositionContextName);
      }

      /// <summary>
      /// Returns the state of the entity cache in its current state.
      /// </summary>
      /// <returns>EntityCacheState.</returns>
      public EntityCacheState GetEntityCacheState() {
        AsyncErrorIfSilverlight();
        var result = Execute("GetEntityCacheState");

        return (EntityCacheState) result;
      }

      /// <summary>
      /// Saves this instance.
      /// </summary>
      public void Save(string fileName) {
        AsyncErrorIfSilverlight();
        var entityCacheState = GetEntityCacheState();
        entityCacheState.Save(fileName);
      }

      /// <summary>
      /// Saves the specified stream.
      /// </summary>
      /// <param name="stream">The stream to which the cache should be saved (eg, was created over a file or isolated storage file).</param>
      /// <param name="useBinaryFormat">if set to <c>true</c> then use binary format otherwise use SOAP format.</param>
      public void Save(Stream stream, bool useBinaryFormat = true) {
        AsyncErrorIfSilverlight();
        var entityCacheState = GetEntityCacheState();
        // Closes the stream after saving.
        entityCacheState.Save(stream, shouldCloseStream: true, useBinaryFormat: useBinaryFormat);
      }

      /// <summary>
      /// Restores the specified file.
      /// </summary>
      /// <param name="fileName">Name of the file.</param>
      /// <param name="shouldReplace">if set to <c>true</c> [should replace].</param>
      /// <param name="mergeStrategy">The merge strategy.</param>
      public void Restore(string fileName, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        AsyncErrorIfSilverlight();
        EntityCacheState entityCacheState = EntityCacheState.Restore(fileName);

        Restore(entityCacheState, shouldReplace, mergeStrategy);
      }

      /// <summary>
      /// Restores the specified entity cache stream.
      /// </summary>
      /// <param name="stream">The stream.</param>
      /// <param name="shouldReplace">if set to <c>true</c> if Replacing the backing store otherwise Merging.</param>
      /// <param name="mergeStrategy">Only used to merge.  Otherwise ignored.  
      /// <remarks>The merge strategy controls how a merge should be handled if Merging the backing store with the incoming entities.</remarks></param>
      /// <param name="useBinaryFormat">if set to <c>true</c> the stream is read as binary format.</param>
      public void Restore(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true) {
        AsyncErrorIfSilverlight();
        EntityCacheState entityCacheState = EntityCacheState.Restore(stream, shouldCloseStream: true, useBinaryFormat: useBinaryFormat);
        Restore(entityCacheState, shouldReplace, mergeStrategy);
      }

      /// <summary>
      /// Attempt to restore this entity's cache from the state instance.
      /// </summary>
      /// <param name="entityCacheState">State of the entity cache.</param>
      /// <param name="shouldReplace">if set to <c>true</c> if replacing the entity cache otherwise Merging.</param>
      /// <param name="mergeStrategy">Only used to merge.  Otherwise ignored - see <see cref="MergeStrategy"/>.</param>
      public void Restore(EntityCacheState entityCacheState, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
        AsyncErrorIfSilverlight();
        Execute("Restore", entityCacheState, shouldReplace, mergeStrategy);
      }
      #endregion

      /// <summary>
      /// Returns the singleton EntityManager for all EntityServerFakeCacheStore methods.  
      /// </summary>
      /// <remarks>We don't want to create a new EntityManager with each call 
      /// because it is way too "high maintenance".</remarks>
      internal override EntityManager EntityManager {
        // Created lazily once and shared by every call on this instance; the lock is static, so
        // all instances serialize here.
        get {
          lock (_lock) {
            if (null == _entityManager) {
              _entityManager = new EntityManager(true, null, EntityServiceOption.UseDefaultService, null);
              _entityManager.AuthorizedThreadId = null; // turning off authorization on this instance. It's internal and should never be exposed.
            }
            return _entityManager;
          }
        }
      }

      private object Execute(string methodName, params object[] args) {
        return null;
      }

      private void AsyncErrorIfSilverlight() {
        // Checked at run time, so the same members throw on Silverlight and proceed elsewhere.
        if (FensaFenConfig.IsSilverlight)
          throw new NotSupportedException("EntityServerFakeBackingStore.Remote methods in Silverlight must be executed asynchronously.");
      }

      private static object _lock = new object();
      private static object __mapLock = new object();
      private static Dictionary<string, Remote> __map = new Dictionary<string, Remote>();
    }
  }
}
