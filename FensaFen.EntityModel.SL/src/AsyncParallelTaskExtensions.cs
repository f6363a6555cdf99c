using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using FensaFen.EntityModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides extension methods on <see cref="AsyncParallelTask{T}"/>.
  /// </summary>
  [Obsolete("Use Coroutine.StartParallel instead")]
  public static class AsyncParallelTaskExtensions {
    /// <summary>
    /// Adds an async query action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncQuery<T, TNext>(this AsyncParallelTask<T> task, object key, Func<T, IEntityQuery<TNext>> queryFunc) {
      // A null callback means only the task's completion and error handling observe the result.
      return AddAsyncQuery(task, key, queryFunc, null);
    }

    /// <summary>
    /// Adds an async query action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncQuery<T, TNext>(this AsyncParallelTask<T> task, object key, Func<T, IEntityQuery<TNext>> queryFunc, Action<EntityQueryOperation<TNext>> completedCallback) {
      // The key is fixed before the lambda captures it, so the user state carries the same key
      // that the task stores.
      key = EnsureKey(key);
      return task.AddAsyncAction<EntityQueryOperation<TNext>>(key, (args, callback) => {
        queryFunc(args).ExecuteAsync(callback, CreateUserState(task, key));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncSave<T>(this AsyncParallelTask<T> task, object key, EntityManager em) {
      // Passes a null callback, so only the task-level completion reports this save.
      return AddAsyncSave(task, key, em, null);
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncSave<T>(this AsyncParallelTask<T> task, object key, EntityManager em, Action<EntitySaveOperation> completedCallback) {
      // EnsureKey is needed here because the user state uses the key; a null key would throw on
      // ToString.
      key = EnsureKey(key);
      return task.AddAsyncAction<EntitySaveOperation>(key, (args, callback) => {
        em.SaveChangesAsync(callback, CreateUserState(task, key));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncSave<T>(this AsyncParallelTask<T> task, object key, EntityManager em, SaveOptions saveOptions, Action<EntitySaveOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<EntitySaveOperation>(key, (args, callback) => {
        em.SaveChangesAsync(saveOptions, callback, CreateUserState(task, key));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncSave<T>(this AsyncParallelTask<T> task, object key, EntityManager em, IEnumerable entities, SaveOptions saveOptions, Action<EntitySaveOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<EntitySaveOperation>(key, (args, callback) => {
        // The entity collection is captured now; a lazy sequence is enumerated only when the save
        // starts.
        em.SaveChangesAsync(entities, saveOptions, callback, CreateUserState(task, key));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncSave<T>(this AsyncParallelTask<T> task, object key, EntityManager em, Func<T, IEnumerable> entitiesFunc, SaveOptions saveOptions, Action<EntitySaveOperation> completedCallback) {
      key = EnsureKey(key);
      // The save set is computed from the task's execution input when the actions start.
      return task.AddAsyncAction<EntitySaveOperation>(key, (args, callback) => {
        em.SaveChangesAsync(entitiesFunc(args), saveOptions, callback, CreateUserState(task, key));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncInvokeServerMethod<T>(this AsyncParallelTask<T> task, object key, EntityManager em, ServerMethodDelegate serverMethod, object[] userArgs, Action<InvokeServerMethodOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<InvokeServerMethodOperation>(key, (args, callback) => {
        // The argument array is fixed when the action is added and shared by every run of the
        // task.
        em.InvokeServerMethodAsync(serverMethod, callback, CreateUserState(task, key), userArgs);
      }, completedCallback);
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncInvokeServerMethod<T>(this AsyncParallelTask<T> task, object key, EntityManager em, ServerMethodDelegate serverMethod, Func<T, object[]> userArgsFunc, Action<InvokeServerMethodOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<InvokeServerMethodOperation>(key, (args, callback) => {
        // The arguments come from the task input at run time, so one task can be executed with
        // different inputs.
        em.InvokeServerMethodAsync(serverMethod, callback, CreateUserState(task, key), userArgsFunc(args));
      }, completedCallback);
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncInvokeServerMethod<T>(this AsyncParallelTask<T> task, object key, EntityManager em, string typeName, string methodName, object[] userArgs, Action<InvokeServerMethodOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<InvokeServerMethodOperation>(key, (args, callback) => {
        em.InvokeServerMethodAsync(typeName, methodName, callback, CreateUserState(task, key), userArgs);
      }, completedCallback);
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncParallelTask<T> AddAsyncInvokeServerMethod<T>(this AsyncParallelTask<T> task, object key, EntityManager em, string typeName, string methodName, Func<T, object[]> userArgsFunc, Action<InvokeServerMethodOperation> completedCallback) {
      key = EnsureKey(key);
      return task.AddAsyncAction<InvokeServerMethodOperation>(key, (args, callback) => {
        em.InvokeServerMethodAsync(typeName, methodName, callback, CreateUserState(task, key), userArgsFunc(args));
      }, completedCallback);
    }

    /// <summary>
    /// Creates a key if one is not provided.
    /// </summary>
    public static object EnsureKey(object key) {
      // A generated Guid key is unique, so it cannot trip the duplicate-key check in
      // AddAsyncAction.
      return (key == null) ? Guid.NewGuid() : key;
    }

    /// <summary>
    /// Creates an operation userstate (a string that identifies the task and action that the operation belongs to).
    /// </summary>
    public static object CreateUserState(AsyncParallelTask task, object key) {
      // For task "Load" and key "cust" this gives "Load:cust:" followed by a Guid, tying the
      // operation to both the task and the action.
      var us = task.Name + ":" + key.ToString() + ":" + Guid.NewGuid().ToString();
      return us;
    }
  }
}
