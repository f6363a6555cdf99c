/*
 * Holds per-run state passed to verifiers: the error continuation mode, a caller-supplied custom
 * object, a batch object, and the engine, verifier and result collection, which only this assembly
 * can assign.
 */
using System;

namespace FensaFen.Validation {
  public class VerifierContext {

    public VerifierContext(VerifierErrorContinuationMode errorContinuationMode, object customContext) {
      _errorContinuationMode = errorContinuationMode;
      _customContext = customContext;
    }

    /// <summary>
    /// The id is taken lazily from a static counter on first read, with 0 meaning unassigned; the
    /// first context read gets 1, the next one 2, and each keeps its id afterwards.
    /// </summary>
    public Int64 BatchId {
      get {
        if (_batchId == 0) {
          _batchId = ++__batchId;
        }
        return _batchId; 
      }
    }

    public Boolean EndOfBatch {
      get { return _endOfBatch; }
      internal set { _endOfBatch = value; }
    }

    public VerifierErrorContinuationMode ErrorContinuationMode {
      get { return _errorContinuationMode; }
      set { _errorContinuationMode = value; }
    }

    public VerifierEngine VerifierEngine {
      get { return _verifierEngine; }
      internal set { _verifierEngine = value; }
    }

    public Verifier Verifier {
      get { return _verifier; }
      internal set { _verifier = value; }
    }

    public VerifierResultCollection VerifierResults {
      get { return _results; }
      internal set { _results = value; }
    }

    public Object BatchContext {
      get { return _batchContext; }
      set { _batchContext = value; }
    }

    public Object CustomContext {
      get { return _customContext; }
      set { _customContext = value; }
    }

    private Int64 _batchId;
    private VerifierEngine _verifierEngine;
    private Verifier _verifier;
    private VerifierErrorContinuationMode _errorContinuationMode;
    private Object _batchContext;
    private Object _customContext;
    private bool _endOfBatch;
    private VerifierResultCollection _results;

    /// <summary>
    /// Shared by every context; it starts at 0, so no assigned id is ever 0.
    /// </summary>
    private static Int64 __batchId = 0L;

  }

}
