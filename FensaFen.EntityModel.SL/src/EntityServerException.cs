/*
 * Carries a message plus the persistence operation and failure category for errors raised around
 * the entity server, along with details of a remote exception. The main constructor records the
 * category it is given. When an inner exception is supplied and both categories are left at Other,
 * it either copies the categories and remote details from an inner EntityServerException or
 * classifies the inner chain through InterpretFailure. Wrap turns arbitrary exceptions into this
 * type, unwrapping reflection and data-layer wrappers first, and CreateFault packages an instance
 * into an EntityServerFault.
 */
using System;
using System.Reflection;
using System.Net;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  ///   Exception type that is raised by the <see cref="FensaFen.EntityModel.EntityServer" /> under a number of circumstances.
  /// </summary>
  public class EntityServerException : FensaFenException {
    public EntityServerException() : this(string.Empty, null, PersistenceOperation.Other, PersistenceFailure.Other) { }

    public EntityServerException(string message) : this(message, null, PersistenceOperation.Other, PersistenceFailure.Other) { }

    public EntityServerException(string message, Exception innerException, PersistenceOperation operationType = PersistenceOperation.Other, PersistenceFailure failureType = PersistenceFailure.Other)
      : base(message, innerException) {
      // Kept here because Message is overridden to return this field rather than the base message.
      _message = message;
      OperationType = operationType;
      FailureType = failureType;

      // Auto-classification runs only when the caller gave no explicit category, so an explicit
      // operation or failure type always wins over anything found in the inner exception.
      if (innerException != null && operationType == PersistenceOperation.Other && failureType == PersistenceFailure.Other) {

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
    /// Checks run in order and the first match wins. An EntityServerException is returned as is.
    /// With useInner, the inner exception is used as is or wrapped. A TargetInvocationException is
    /// likewise replaced by its inner exception, and a data command exception yields its wrapped
    /// inner exception. UnauthorizedAccessException becomes a PersistenceSecurityException carrying
    /// only the message, and anything else is wrapped with the original as inner.
    /// </summary>
    internal static EntityServerException Wrap(Exception e, bool useInner) {

      if (e is EntityServerException) {
        return (EntityServerException)e;
      }
      if (useInner && e.InnerException != null) {
        if (e.InnerException is EntityServerException) {
          return (EntityServerException)e.InnerException;
        } else {
          return new EntityServerException(e.InnerException.Message, e.InnerException);
        }
      }
      if ((e is TargetInvocationException) && (e.InnerException != null)) {
        if (e.InnerException is EntityServerException) {
          return (EntityServerException)e.InnerException;
        } else {
          return new EntityServerException(e.InnerException.Message, e.InnerException);
        }
      }
      // Matched by full type name as a string, so this check compiles without a reference to that
      // type.
      if ((e.GetType().FullName == "System.Data.CommandExecutionException") && (e.InnerException != null)) {
        return new EntityServerException(e.InnerException.Message, e.InnerException);
      }
      if (e is UnauthorizedAccessException) {
        return new PersistenceSecurityException(e.Message);
      }
      return new EntityServerException(e.Message, e);
    }

    internal virtual EntityServerFault CreateFault() {
      return new EntityServerFault(this);
    }

    public override string Message {
      get {
        return _message;
      }
    }

    /// <summary>
    /// With no inner exception, the text places the remote exception details between the message
    /// and the local stack trace; format slot 4 inserts a newline before the stack trace in slot 3.
    /// </summary>
    public override string ToString() {
      if (InnerException != null) return base.ToString();
      return string.Format("{0}: {1} ---> {2}{4}{3}", GetType().Name, Message, this.RemoteExceptionDetails, this.StackTrace, Environment.NewLine);
    }

    #region Public properties

    public string RemoteExceptionName { get; internal set; }
    public string RemoteExceptionDetails { get; internal set; }
    public string RemoteSource { get; internal set; }
    public string RemoteStackTrace { get; internal set; }

    /// <summary>
    /// Returns the <see cref="PersistenceFailure"/> that indicates the cause of this error.
    /// </summary>
    public PersistenceFailure FailureType { get; internal set; }

    /// <summary>
    /// The nature of the persistence operation being performed when this Exception was thrown.
    /// </summary>
    public PersistenceOperation OperationType { get; internal set; }

    /// <summary>
    /// Whether the cause of the Exception was a cancellation.
    /// </summary>
    public bool Cancelled {
      get { return FailureType == PersistenceFailure.Cancelled; }
    }

    #endregion

    private void UpdateFrom(EntityServerException innerEse) {

      RemoteExceptionName = innerEse.RemoteExceptionName;
      RemoteExceptionDetails = innerEse.RemoteExceptionDetails;
      RemoteStackTrace = innerEse.RemoteStackTrace;
      RemoteSource = innerEse.RemoteSource;
      OperationType = innerEse.OperationType;
      FailureType = innerEse.FailureType;
    }

    /// <summary>
    /// Order sets precedence: a connection cause anywhere in the chain beats a data cause. An
    /// exception named OptimisticConcurrencyException yields Concurrency only when IsDataProblem
    /// has also matched somewhere in the chain.
    /// </summary>
    private void InterpretFailure() {

      if (Cancelled) {
        return;
      }

      if (IsConnectionProblem(this.InnerException)) {
        FailureType = PersistenceFailure.Connection;
      } else if (IsDataProblem(this.InnerException)) {
        if (IsDataConcurrencyProblem(this.InnerException)) {
          FailureType = PersistenceFailure.Concurrency;
        } else {
          FailureType = PersistenceFailure.Data;
        }
      } else if (IsLicenseException(this.InnerException)) {
        FailureType = PersistenceFailure.License;
      } else {
        FailureType = PersistenceFailure.Other;
      }
    }

    /// <summary>
    /// Walks the whole inner-exception chain; any WebException, or any nested EntityServerException
    /// already classified as Connection, counts.
    /// </summary>
    protected static bool IsConnectionProblem(Exception exception) {
      // Loop through the inner exceptions.

      for (Exception e = exception; e != null; e = e.InnerException) {

        if (e is WebException) {
          return true;
        }
        else if (e is EntityServerException) {
          if (((EntityServerException)e).FailureType == PersistenceFailure.Connection) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Unlike the other checks, this looks at only two levels: the exception itself and its
    /// immediate inner exception.
    /// </summary>
    protected static bool IsLicenseException(Exception e) {
      if (e is FensaFenLicenseException) {
        return true;
      }
      if (e.InnerException == null) {
        return false;
      }
      var divertException = e.InnerException as FensaFenLicenseException;
      return divertException != null;
    }

    protected static bool IsDataProblem(Exception exception) {
      // Loop through the inner exceptions.

      for (Exception e = exception; e != null; e = e.InnerException) {

        // Prefix match on the namespace, so any type whose namespace begins with System.Data
        // counts, for example one in System.Data.SqlClient.
        if (e.GetType().Namespace.StartsWith("System.Data")) {
          return true;
        }
        else if (e is EntityServerException) {
          if (((EntityServerException)e).FailureType == PersistenceFailure.Data) {
            return true;
          }
        }
      }
      return false;
    }

    protected static bool IsDataConcurrencyProblem(Exception exception) {
      // Loop through the inner exceptions.

      for (Exception e = exception; e != null; e = e.InnerException) {

        // Matched by simple type name, so a type with this name in any namespace qualifies.
        if (e.GetType().Name == "OptimisticConcurrencyException") {
          return true;
        }
        else if (e is EntityServerException) {
          if (((EntityServerException)e).FailureType == PersistenceFailure.Concurrency) {
            return true;
          }
        }
      }
      return false;
    }

    private string _message;
  }
}
