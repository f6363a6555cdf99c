using System;

namespace FensaFen.Persistence {
  /// <summary>
  /// Provides event data for the <see cref="PersistenceManager.Invoke"/> event.
  /// </summary>
  public class InvokeServerMethodCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object mResult;

    /// <summary>
    /// Contains the results of a call to <see cref="PersistenceManager.BeginInvokeServerMethod(MethodCallInfo)"/>
    /// </summary>
    public object Result {
      get { 
        // Reading Result throws if the call failed or was canceled, so check Error and Cancelled
        // first when the result is optional.
        RaiseExceptionIfNecessary();
        return mResult;
      }
    }

    /// <summary>
    /// Constructor for <see cref="InvokeServerMethodCompletedEventArgs"/>
    /// </summary>
    /// <param name="pReturnData"></param>
    /// <param name="pException"></param>
    /// <param name="pCanceled"></param>
    /// <param name="pUserState"></param>
    public InvokeServerMethodCompletedEventArgs(object pReturnData, Exception pException, bool pCanceled, object pUserState)
      : base(pException, pCanceled, pUserState) {
      mResult = pReturnData;
    }
  }
}
