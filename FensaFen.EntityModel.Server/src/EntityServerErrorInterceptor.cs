using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Security.Principal;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Interceptor which is called on the server with any exception raised while processing a request.
  /// The exception passed in the arguments may be examined or replaced.
  /// </summary>
  [DefaultExport(typeof(EntityServerErrorInterceptor))]
  public class EntityServerErrorInterceptor {

    /// <summary>
    /// Called with the server exception. By default the exception is written to the trace log.
    /// </summary>
    /// <param name="args">The arguments holding the exception.</param>
    public virtual void OnError(ErrorInterceptorArgs args) {
      // A null exception is skipped rather than traced.
      if (args.Exception != null) {
        TraceFns.WriteLine("Caught exception: " + args.Exception.ToString());
      }
    }

    /// <summary>
    /// The IPrincipal making the current request.
    /// </summary>
    protected IPrincipal Principal {
      get {
        // Read on each access, so it reflects the principal of whichever thread calls it and is
        // only meaningful on the request's thread.
        return Thread.CurrentPrincipal;
      }
    }
  }

  /// <summary>
  /// Convenience argument class for handling events raised by an EntityServerErrorInterceptor
  /// </summary>
  public class ErrorInterceptorArgs : EventArgs {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="error">The server exception.</param>
    public ErrorInterceptorArgs(Exception error = null) {
      // Null by default. The setter lets an interceptor replace the exception that is passed on.
      Exception = error;
    }

    /// <summary>
    /// Exceptions thrown in the course of the Save
    /// </summary>
    public Exception Exception { get; set; }

  }
}
