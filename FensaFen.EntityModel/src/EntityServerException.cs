/*
 * Carries persistence failures as an exception that records an operation type, a failure type and
 * text details of a remote inner exception. When built with an inner exception and both types left
 * at Other, the constructor either copies the classification from an inner EntityServerException
 * or infers a failure type by walking the inner chain. Wrap turns any exception into an
 * EntityServerException: it reuses existing ones, unwraps certain carrier exceptions and maps
 * access denials to PersistenceSecurityException. Serialization stores the inner exception as
 * strings, which deserialization restores into the Remote properties instead of an InnerException.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

using System.Reflection.Emit;
using System.Runtime.CompilerServices;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  [Serializable]
  public class EntityServerException : FensaFenException {
    public EntityServerException() : this(String.Empty, null) { }

    public EntityServerException(string message)
      : this(message, null, PersistenceOperation.Other, PersistenceFailure.Other) { }

    public EntityServerException(string message, Exception innerException, 
      PersistenceOperation operationType = PersistenceOperation.Other, PersistenceFailure failureType = PersistenceFailure.Other )
      : base(message, innerException) {

      // Message is overridden to return this field, so the text passed here is exactly what
      // Message reports.
      _message = message;

      OperationType = operationType;
      FailureType = failureType;
      // unknown failure and operation type and is an ESE - update this ESE with info from innerException
      if (innerException != null && operationType == PersistenceOperation.Other && failureType == PersistenceFailure.Other) {
        // An inner EntityServerException passes on its remote details and both types unchanged.
        // Any other inner exception only has FailureType inferred, and OperationType stays Other;
        // for example, a System.Net.WebException inner gives FailureType Connection.
        var innerEse = innerException as EntityServerException;
        if (innerEse != null) {
          UpdateFrom(innerEse);
        } else {
          InterpretFailure();
        }
      }
    }

    internal static EntityServerException Wrap(Exception e) {
      return Wrap(e, false);
    }

    /// <summary>
    /// Example: a TargetInvocationException wrapping an InvalidOperationException, with useInner
    /// false, skips the first two checks. It becomes a new EntityServerException with the inner
    /// exception's message, and InterpretFailure classifies it as Other.
    /// </summary>
    internal static EntityServerException Wrap(Exception e, bool useInner) {
      if (e is EntityServerException) {
        return (EntityServerException) e;
      }
      // With useInner set, the inner exception takes priority over every later check, including
      // the UnauthorizedAccessException mapping.
      if (useInner && e.InnerException != null) {
        if (e.InnerException is EntityServerException) {
          return (EntityServerException) e.InnerException;
        }
        return new EntityServerException(e.InnerException.Message, e.InnerException);
      } 
      // A TargetInvocationException with no inner exception falls through to the generic wrap at
      // the end.
      if (e is TargetInvocationException) {
        if (e.InnerException != null) {
          if (e.InnerException is EntityServerException) {
            return (EntityServerException)e.InnerException;
          }
          return new EntityServerException(e.InnerException.Message, e.InnerException);
        }
      } 
      // The type is matched by its full name string, so no reference to the type is needed.
      // Without an inner exception, the exception falls through to the generic wrap.
      if (e.GetType().FullName == "System.Data.CommandExecutionException") {
        if (e.InnerException != null) {
          return new EntityServerException(e.InnerException.Message, e.InnerException);
        }
      }
      if (e is UnauthorizedAccessException) {
        // Only the message carries over; the original exception is not attached as the inner
        // exception.
        return new PersistenceSecurityException(e.Message);
      }
      return new EntityServerException(e.Message, e);
    }

    /// <summary>
    /// The parameterless base constructor runs here, so the restored exception has no
    /// InnerException, and the remote properties hold the former inner exception's text. The keys
    /// must match those written by GetObjectData.
    /// </summary>
    protected EntityServerException(SerializationInfo info, StreamingContext context) {
      this._message = (string)info.GetValue("message", typeof(string));
      this.RemoteExceptionName = (string)info.GetValue("exceptionName", typeof(string));
      this.RemoteExceptionDetails = (string)info.GetValue("exceptionDetails", typeof(string));
      this.RemoteStackTrace = (string)info.GetValue("remoteStackTrace", typeof(string));
      this.RemoteSource = (string)info.GetValue("remoteSource", typeof(string));
      this.OperationType = (PersistenceOperation)info.GetValue("operationType", typeof(PersistenceOperation));
      this.FailureType = (PersistenceFailure)info.GetValue("failureType", typeof(PersistenceFailure));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
      // Writes the inner exception's full type name, ToString text, stack trace and source, or
      // empty strings when there is none. Cancelled is stored as well and is derived from
      // FailureType.
      info.AddValue("message", this.Message);
      if (this.InnerException != null) {
        info.AddValue("exceptionName", this.InnerException.GetType().FullName);
        info.AddValue("exceptionDetails", this.InnerException.ToString());
        info.AddValue("remoteStackTrace", this.InnerException.StackTrace);
        info.AddValue("remoteSource", this.InnerException.Source);
      } else {
        info.AddValue("exceptionName", string.Empty);
        info.AddValue("exceptionDetails", string.Empty);
        info.AddValue("remoteStackTrace", string.Empty);
        info.AddValue("remoteSource", string.Empty);
      }
      info.AddValue("cancelled", this.Cancelled);
      info.AddValue("operationType", OperationType);
      info.AddValue("failureType", FailureType);
    }

    private string _message;
    public override string Message { get { return _message; } }

    internal virtual EntityServerFault CreateFault() {
      return new EntityServerFault(this);
    }

    public string RemoteExceptionName { get; internal set; }
    public string RemoteExceptionDetails { get; internal set; }

    public string RemoteSource { get; internal set; }
    public string RemoteStackTrace { get; internal set; }

    public PersistenceFailure FailureType { get; internal set; }
    public PersistenceOperation OperationType { get; internal set; }
    /// <summary>
    /// Derived entirely from FailureType; there is no separate cancellation flag.
    /// </summary>
    public bool Cancelled { get { return FailureType == PersistenceFailure.Cancelled; } }

    public override string ToString() {
      // With no InnerException, as after deserialization, the text is built from Message and
      // RemoteExceptionDetails so the remote error stays visible.
      if (InnerException != null) {
        return base.ToString();
      }
      return $"{GetType().Name}: {Message} ---> {RemoteExceptionDetails}{Environment.NewLine}{StackTrace}";
    }

    private void UpdateFrom(EntityServerException innerEse) {
      this.RemoteExceptionName = innerEse.RemoteExceptionName;
      this.RemoteExceptionDetails = innerEse.RemoteExceptionDetails;
      this.RemoteStackTrace = innerEse.RemoteStackTrace;
      this.RemoteSource = innerEse.RemoteSource;
      this.OperationType = innerEse.OperationType;
      this.FailureType = innerEse.FailureType;
    }
    /// <summary>
    /// The tests run in order and the first match wins. A chain holding both a WebException and a
    /// System.Data exception is classified Connection, and Concurrency is only considered once a
    /// data problem has been found.
    /// </summary>
    private void InterpretFailure() {
      if (Cancelled) return;

      if (IsConnectionProblem(InnerException)) {
        FailureType = PersistenceFailure.Connection;
      } else if (IsDataProblem(InnerException)) {
        if (IsDataConcurrencyProblem(InnerException)) {
          FailureType = PersistenceFailure.Concurrency;
        } else {
          FailureType = PersistenceFailure.Data;
        }
      } else if (IsLicenseException(InnerException)) {
        FailureType = PersistenceFailure.License;
      } else FailureType = PersistenceFailure.Other;
    }

    /// <summary>
    /// Walks the whole InnerException chain and matches a WebException or an EntityServerException
    /// already marked Connection.
    /// </summary>
    protected static bool IsConnectionProblem(Exception exception) {
      var e = exception;
      while (e != null) {
        if (e is System.Net.WebException) return true;
        if (e is EntityServerException && ((EntityServerException)e).FailureType == PersistenceFailure.Connection) {
          return true;
        }
        e = e.InnerException;
      }
      return false;

    }

    /// <summary>
    /// Looks only at the exception and its direct inner exception, unlike the other checks, which
    /// walk the whole chain.
    /// </summary>
    protected static bool IsLicenseException(Exception e) {
      if (e is FensaFenLicenseException) return true;
      if (e.InnerException == null) return false;
      var ex = e.InnerException as FensaFenLicenseException;
      return (ex != null);
    }

    /// <summary>
    /// Matches any exception in the chain whose type's namespace starts with System.Data, or an
    /// EntityServerException already marked Data.
    /// </summary>
    protected static bool IsDataProblem(Exception exception) {
      var e = exception;
      while (e != null) {
        if (e.GetType().Namespace.StartsWith("System.Data")) {
          return true;
        }
        if (e is EntityServerException && ((EntityServerException)e).FailureType == PersistenceFailure.Data) {
          return true;
        }
        e = e.InnerException;
      }
      return false;
    }

    protected static bool IsDataConcurrencyProblem(Exception exception) {
      var e = exception;
      while (e != null) {
        // Matches by simple type name, so a type of that name in any namespace counts.
        if (e.GetType().Name == "OptimisticConcurrencyException") return true;
        if (e is EntityServerException && ((EntityServerException)e).FailureType == PersistenceFailure.Concurrency) {
          return true;
        }
        e = e.InnerException;
      }
      return false;
    }
  }
}
