using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using FensaFen.EntityModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides extension methods on <see cref="AsyncSerialTask{T0, T1}"/>.
  /// </summary>
  [Obsolete("Use Coroutine.Start instead.  This class will be removed after 3/1/2011")]
  public static class AsyncSerialTaskExtensions {
    /// <summary>
    /// Creates an <see cref="AsyncSerialTask{T0, T1}"/> containing a single async query action.
    /// The result of the task will be the resulting <see cref="EntityQueryOperation{T}"/>.
    /// </summary>
    /// <param name="query"></param>
    /// <returns></returns>
    public static AsyncSerialTask<object, EntityQueryOperation<T>> ToAsyncSerialTask<T>(this IEntityQuery<T> query) {
      // The boxed Guid becomes the user state for the query, so each call without an explicit
      // state gets a distinct one.
      return ToAsyncSerialTask(query, (object)Guid.NewGuid());
    }

    /// <summary>
    /// Creates an <see cref="AsyncSerialTask{T0, T1}"/> containing a single async query action.
    /// The result of the task will be the resulting <see cref="EntityQueryOperation{T}"/>.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    public static AsyncSerialTask<object, EntityQueryOperation<T>> ToAsyncSerialTask<T>(this IEntityQuery<T> query, object userState) {
      // The incoming args are ignored; the query and user state are captured when the task is
      // built, not when it runs.
      Action<object, Action<EntityQueryOperation<T>>> action = (args, callback) => {
        query.ExecuteAsync(callback, userState);
      };

      // The single action's result type becomes the task's output, so callers receive the
      // EntityQueryOperation itself.
      var task = AsyncSerialTask.Create().AddAsyncAction(action);
      return task;
    }

    /// <summary>
    /// Adds an async login action to a task.  This will use the provided credentials.
    /// </summary>
    public static AsyncSerialTask<T1, LoginOperation> AddAsyncLogin<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, ILoginCredential credential) {
      // Each added step's callback receives the previous step's result as args; this overload
      // ignores it and uses the fixed credential.
      return asyncTask.AddAsyncAction<LoginOperation>((args, callback) => {
        em.LoginAsync(credential, callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async login action to a task.  This will produce credentials from the result of a previous action.
    /// </summary>
    public static AsyncSerialTask<T1, LoginOperation> AddAsyncLogin<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, Func<T1, ILoginCredential> credentialFunc) {
      // The credential function runs only when this step executes, so it can read the previous
      // step's result.
      return asyncTask.AddAsyncAction<LoginOperation>((args, callback) => {
        em.LoginAsync(credentialFunc(args), callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async logout action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, BaseOperation> AddAsyncLogout<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em) {
      // T2 is never used, so callers must name it explicitly for the call to compile.
      return asyncTask.AddAsyncAction<BaseOperation>((args, callback) => {
        em.LogoutAsync(callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async query action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, EntityQueryOperation<T2>> AddAsyncQuery<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, Func<T1, IEntityQuery<T2>> func) {
      // The query is built from the previous step's result at run time, so a later step can depend
      // on data an earlier one loaded.
      return asyncTask.AddAsyncAction<EntityQueryOperation<T2>>((args, callback) => {
        func(args).ExecuteAsync(callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async save action to a task.  By default <see cref="SaveOptions.Default" /> will be used to control the save operation.
    /// </summary>
    public static AsyncSerialTask<T1, EntitySaveOperation> AddAsyncSave<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em) {
      // A new user state is made each time the step runs, so reruns of the same task are told
      // apart by their user state.
      return asyncTask.AddAsyncAction<EntitySaveOperation>((args, callback) => {
        em.SaveChangesAsync(callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, EntitySaveOperation> AddAsyncSave<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, SaveOptions saveOptions) {
      return asyncTask.AddAsyncAction<EntitySaveOperation>((args, callback) => {
        em.SaveChangesAsync(saveOptions, callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, EntitySaveOperation> AddAsyncSave<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, IEnumerable entities, SaveOptions saveOptions) {
      // The entity collection is captured as passed; if it is a lazy sequence it is enumerated
      // only when the save runs.
      return asyncTask.AddAsyncAction<EntitySaveOperation>((args, callback) => {
        em.SaveChangesAsync(entities, saveOptions, callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an async save action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, EntitySaveOperation> AddAsyncSave<T0, T1>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, Func<T1, IEnumerable> entitiesFunc, SaveOptions saveOptions) {
      // The entities to save come from the previous step's result, so the save set can be chosen
      // after an earlier query finishes.
      return asyncTask.AddAsyncAction<EntitySaveOperation>((args, callback) => {
        em.SaveChangesAsync(entitiesFunc(args), saveOptions, callback, CreateUserState(asyncTask));
      });
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, InvokeServerMethodOperation> AddAsyncInvokeServerMethod<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, ServerMethodDelegate serverMethod, object[] userArgs) {
      // T2 is not used by this overload; the argument array is fixed when the step is added.
      return asyncTask.AddAsyncAction<InvokeServerMethodOperation>((args, callback) => {
        em.InvokeServerMethodAsync(serverMethod, callback, CreateUserState(asyncTask), userArgs);
      });
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, InvokeServerMethodOperation> AddAsyncInvokeServerMethod<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em, ServerMethodDelegate serverMethod, Func<T1, object[]> userArgsFunc) {
      // The server method arguments are computed from the previous step's result when the step
      // runs.
      return asyncTask.AddAsyncAction<InvokeServerMethodOperation>((args, callback) => {
        em.InvokeServerMethodAsync(serverMethod, callback, CreateUserState(asyncTask), userArgsFunc(args));
      });
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, InvokeServerMethodOperation> AddAsyncInvokeServerMethod<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em,
      string typeName, string methodName, object[] userArgs) {
      // The target is named by type and method strings instead of a delegate; the arguments are
      // fixed at build time.
      return asyncTask.AddAsyncAction<InvokeServerMethodOperation>((args, callback) => {
        em.InvokeServerMethodAsync(typeName, methodName, callback, CreateUserState(asyncTask), userArgs);
      });
    }

    /// <summary>
    /// Adds an InvokeServerMethod action to a task.
    /// </summary>
    public static AsyncSerialTask<T1, InvokeServerMethodOperation> AddAsyncInvokeServerMethod<T0, T1, T2>(this AsyncSerialTask<T0, T1> asyncTask, EntityManager em,
      string typeName, string methodName, Func<T1, object[]> userArgsFunc) {
      // Same as above, but the arguments come from the previous step's result.
      return asyncTask.AddAsyncAction<InvokeServerMethodOperation>((args, callback) => {
        em.InvokeServerMethodAsync(typeName, methodName, callback, CreateUserState(asyncTask), userArgsFunc(args));
      });
    }

    /// <summary>
    /// Creates an operation userstate (a string that identifies the task and action that the operation belongs to).
    /// </summary>
    public static object CreateUserState(AsyncSerialTask task) {
      // For a task named "Orders" this yields "Orders:" followed by a fresh Guid; a null name
      // leaves just ":" and the Guid.
      return task.Name + ":" + Guid.NewGuid();
    }
  }
}
