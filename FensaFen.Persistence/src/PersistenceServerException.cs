using System;
using System.Runtime.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Data;

using FensaFen.Util;

namespace FensaFen.Persistence {
#if PERSISTENCE_FAILURE_SECOND_COPY // a second copy: the built PersistenceFailure is the one in Enums.cs
  #region PersistenceFailure Enum
  /// <summary>Describes a <see cref="PersistenceServerException" />.</summary>
  public enum PersistenceFailure {
    /// <summary>Failure typically being a connection problem, e.g. Web or Remoting exception</summary>
    Connection,
    /// <summary>Data access failure</summary>
    Data,
    /// <summary>Optimistic concurrency failure</summary>
    Concurrency,
    /// <summary>Licensing failure</summary>
    License,
    /// <summary>Fallback failure</summary>
    Other
  }
  #endregion
#endif

  #region PersistenceServerException Class
  /// <summary>Raised by <see cref="PersistenceManager" />.</summary>
  [Serializable]
  public class PersistenceServerException : FensaFenException {
    #region Fields
    /// <summary>
    /// Both fields are NonSerialized. After deserialization the failure kind is recomputed by
    /// SetFailure from the inner chain, and OperationType returns to its Other default.
    /// </summary>
    [NonSerialized]
    private PersistenceOperation mOperation = PersistenceOperation.Other;
    [NonSerialized]
    private PersistenceFailure mFailure = PersistenceFailure.Other;
    #endregion

    #region Public Properties
    /// <summary>Produce a summary of what went wrong</summary>
    public PersistenceFailure FailureType {
      get { return this.mFailure; }
    }

    /// <summary>Return the database operationg that was in progress </summary>
    public PersistenceOperation OperationType {
      get { return this.mOperation; }
      internal set { this.mOperation = value; }
    }

    /// <summary>Test exception for connection problem</summary>
    protected bool IsConnectionProblem {
      get {
        // The whole inner chain is walked, so a WebException or SocketException wrapped at any
        // depth counts as a connection problem.
        Exception e = InnerException;
        for(; e != null; e = e.InnerException) {
          if(e is WebException) return true;
          if(e is SocketException) return true;
        }
        return false;
      }
    }

    /// <summary>Test exception for data problem</summary>
    protected bool IsDataProblem {
      get {
        Exception e = InnerException;
        for(; e != null; e = e.InnerException) {
          // This matches by namespace prefix, so any type under System.Data or one of its
          // sub-namespaces counts as a data problem.
          String s = e.GetType().Namespace;
          if(s.StartsWith("System.Data")) return true;
          if(s.StartsWith("Oracle.DataAccess.Client")) return true;
          if(e.GetType() == typeof(FensaFenDbException)) return true;
        }
        return false;
      }
    }

    /// <summary>Test exception for data concurrency problem</summary>
    protected bool IsDataConcurrencyProblem {
      get {
        Exception e = InnerException;
        for(; e != null; e = e.InnerException) {
          if(e is DBConcurrencyException) return true;
        }
        return false;
      }
    }

    /// <summary>Test exception for license problem</summary>
    protected bool IsLicenseException {
      // Unlike the other checks, only the direct inner exception is tested, not the deeper chain.
      get { return InnerException is FensaFenLicenseException; }
    }
    #endregion

    #region Constructors
    /// <summary><c>PersistenceServerException</c> constructor</summary>
    public PersistenceServerException() : base() {
    }

    /// <summary><c>PersistenceServerException</c> constructor</summary>
    /// <param name="pMessage">Explanation of the error condition</param>
    public PersistenceServerException(String pMessage)
      : base(pMessage) {
    }

    /// <summary><c>PersistenceServerException</c> constructor</summary>
    /// <param name="pMessage">Explanation of the error condition</param>
    /// <param name="pInnerException">The exception that was thrown</param>
    public PersistenceServerException(String pMessage, Exception pInnerException)
      : base(pMessage, pInnerException) {
      // Only constructors that take an inner exception classify. The message-only ones leave
      // FailureType at Other.
      this.SetFailure();
    }

    /// <summary><c>PersistenceServerException</c> constructor (for serialization)</summary>
    /// <param name="pInfo">See <i>.NET Framework</i> SerializationInfo class</param>
    /// <param name="pContext">See <i>.NET Framework</i> StreamingContext struct</param>
    protected PersistenceServerException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
      this.SetFailure();
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Order matters here. A connection problem wins over a data one, and Concurrency is reported
    /// only when a System.Data type is also in the chain. DBConcurrencyException is in System.Data,
    /// so it qualifies.
    /// </summary>
    private void SetFailure() {
      if(this.IsConnectionProblem) {
        this.mFailure = PersistenceFailure.Connection;
      }
      else if(this.IsDataProblem) {
        if(this.IsDataConcurrencyProblem) {
          this.mFailure = PersistenceFailure.Concurrency;
        }
        else {
          this.mFailure = PersistenceFailure.Data;
        }
      }
      else if(this.IsLicenseException) {
        this.mFailure = PersistenceFailure.License;
      }
      else {
        this.mFailure = PersistenceFailure.Other;
      }
    }
    #endregion
  }
  #endregion
}
