using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Represents a single function and its callback action
  /// in an AsyncSerialTask&lt;T0,T1&gt; chain.
  /// This class does not get used directly, the corresponding
  /// property comes from the inherited AsyncSerialTask&lt;T0,T1&gt; class.
  /// </summary>
  public class AsyncSerialTask_sync<T0, T1> : AsyncSerialTask<T0, T1> {
    
    #region Constructors
    internal AsyncSerialTask_sync(Action<T0> syncAction) {
      SyncAction = syncAction;
    }

    internal AsyncSerialTask_sync(Func<T0, T1> syncFunc) {
      SyncFunc = syncFunc;
    }
    #endregion

    internal Action<T0> SyncAction {
      get;
      private set;
    }
    internal Func<T0, T1> SyncFunc {
      get;
      private set;
    }

    #region Abstract member implementations
    /// <summary>
    /// An action passes its input on unchanged; a function passes its return value.
    /// </summary>
    internal override void ExecuteLocalCore(object args) {
      var specificArgs = (T0)args;
      object result = null;
      if (SyncAction != null) {
        SyncAction(specificArgs);
        result = specificArgs;
      } else if (SyncFunc != null) {
        result = SyncFunc(specificArgs);
      }
      if (NextAsyncTask != null) {
        NextAsyncTask.ExecuteLocal(result);
      }
    }
    #endregion

    #region Public/Protected methods overrides - Clone

    /// <summary>
    /// Clones keep the delegate only; root and sequence number are set when added to a new root.
    /// </summary>
    internal override AsyncSerialTask Clone() {
      AsyncSerialTask<T0, T1> task;
      if (SyncAction != null) {
        task = new AsyncSerialTask_sync<T0, T1>(SyncAction);
      } else {
        task = new AsyncSerialTask_sync<T0, T1>(SyncFunc);
      }
      return task;
    }

    #endregion

  }
}
