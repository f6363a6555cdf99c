/*
 * Carries per-run state for verification: the error continuation mode and custom context given at
 * construction, plus batch id, end-of-batch flag, engine, current verifier and results, whose
 * setters are internal so only this assembly fills them in.
 */
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Provides additional context that might be useful inside a 
  /// user-supplied Verifier (via AddVerifier) or to sub-classed code that
  /// implements custom handling cases.
  /// </summary>
  public class VerifierContext {

    long _batchId;
    VerifierEngine _verifierEngine;
    Verifier _verifier;
    VerifierErrorContinuationMode _errorContinuationMode;
    object _batchContext;
    object _customContext;
    bool _endOfBatch;
    VerifierResultCollection _results;
    /// <summary>
    /// Static counter shared by every instance, from which each context draws its batch id.
    /// </summary>
    static long __batchId;

    public VerifierContext(VerifierErrorContinuationMode errorContinuationMode, object customContext) 
    {

      _errorContinuationMode = errorContinuationMode;
      _customContext = customContext;
    }

    public long BatchId {
      get {
        // The id is assigned lazily on first read and zero means unassigned, so the first context
        // to ask gets 1 and the next gets 2.
        if (_batchId == 0) {
          _batchId = ++__batchId;
        }
        return _batchId;
      }
    }


    public bool EndOfBatch {
      get { return _endOfBatch;  }
      internal set { _endOfBatch = value;   }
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

    public object BatchContext {
      get { return _batchContext; }
      set { _batchContext = value; }
    }

    public object CustomContext {
      get { return _customContext; }
      set { _customContext = value; }
    }
  }
}
