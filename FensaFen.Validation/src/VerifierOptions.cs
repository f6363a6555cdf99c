/*
 * Stores per-verifier behaviour settings in which each value may be left unset (Inherit or null)
 * and is then resolved through a parent chain. Each public getter returns the stored value when it
 * is set and otherwise asks Parent. Parent is the assigned base options or, when none is assigned,
 * a shared system default that sets all six settings. The explicit IRawVerifierOptions members
 * expose the stored values without that resolution, and the copy constructor captures resolved
 * values.
 */
using System;
using System.Runtime.Serialization;

using FensaFen.Core;
namespace FensaFen.Validation {
  [DataContract]
  public class VerifierOptions : IRawVerifierOptions {
    /// <summary>
    /// Creates a VerifierOptions instance with null values for all of its properties.
    /// </summary>
    public VerifierOptions() {
      // All six settings start unset, so a fresh instance resolves everything through Parent.
      _errorContinuationMode = VerifierErrorContinuationMode.Inherit;
      _executionModes = VerifierExecutionModes.Inherit;
      _errorNotificationMode = VerifierErrorNotificationMode.Inherit;
      _treatWarningsAsErrors = null;
      _shouldExitOnBeforeSetError = null;
      _shouldTreatEmptyStringAsNull = null;
    
    }

 
    public VerifierOptions(VerifierOptions verifierOptions) {
      // Copies effective values through the resolving getters, so the copy holds no Inherit or
      // null values and later changes to the source's parent do not reach it; the source's parent
      // link itself is not copied.
      InitializeFrom(verifierOptions);
    }

    [DataMember]
    public VerifierErrorContinuationMode ErrorContinuationMode {
      get {
        // Example: with Inherit stored and no base assigned, this returns Continue from the system
        // default.
        if (_errorContinuationMode == VerifierErrorContinuationMode.Inherit) {
          return Parent.ErrorContinuationMode;
        } else {
          return _errorContinuationMode;
        }
      }
      set {
        _errorContinuationMode = value;
      }
    }

    [DataMember]
    public VerifierExecutionModes ExecutionModes {
      get {
        if (_executionModes == VerifierExecutionModes.Inherit) {
          return Parent.ExecutionModes;
        } else {
          return _executionModes;
        }
      }
      set {
        _executionModes = value;
      }
    }

    [DataMember]
    public Boolean TreatWarningsAsErrors {
      get {
        // Only null means unset; an explicit false is returned as is and does not fall through to
        // Parent.
        if (_treatWarningsAsErrors == null) {
          return Parent.TreatWarningsAsErrors;
        } else {
          return _treatWarningsAsErrors.Value;
        }
      }
      set {
        _treatWarningsAsErrors = value;
      }
    }

    [DataMember]
    public VerifierErrorNotificationMode ErrorNotificationMode {
      get {
        if (_errorNotificationMode == VerifierErrorNotificationMode.Inherit) {
          return Parent.ErrorNotificationMode;
        } else {
          return _errorNotificationMode;
        }
      }
      set {
        _errorNotificationMode = value;
      }
    }

    [DataMember]
    public Boolean ShouldExitOnBeforeSetError {
      get {
        if (_shouldExitOnBeforeSetError == null) {
          return Parent.ShouldExitOnBeforeSetError;
        } else {
          return _shouldExitOnBeforeSetError.Value;
        }
      }
      set {
        _shouldExitOnBeforeSetError = value;
      }
    }

    [DataMember]
    public Boolean ShouldTreatEmptyStringAsNull {
      get {
        if (_shouldTreatEmptyStringAsNull == null) {
          return Parent.ShouldTreatEmptyStringAsNull;
        } else {
          return _shouldTreatEmptyStringAsNull.Value;
        }
      }
      set {
        _shouldTreatEmptyStringAsNull = value;
      }
    }

    /// <summary>
    /// Defers to the attached verifier's freeze check and does nothing while no verifier is
    /// attached.
    /// </summary>
    protected void ErrorIfFrozen() {
      if (_verifier != null) {
        _verifier.ErrorIfFrozen();
      }
    }

    public IRawVerifierOptions RawVerifierOptions {
      get { return this; }
    }

    protected internal Verifier Verifier {
      get { return _verifier; }
      set { _verifier = value; }
    }

    internal VerifierOptions Parent {
      get { 
        // With no base assigned, the chain ends at the shared system default.
        if ( _base == null ) {
          return __systemDefault;
        } else {
          return _base;
        }
      }
      set {
        _base = value;
      }
    }

    internal static VerifierOptions SystemDefault {
      get {
#pragma warning disable 612,618
        // Every setting gets a concrete value, so this instance's getters never consult Parent;
        // that matters because it is built while __systemDefault is still unassigned.
        return new VerifierOptions() { 
          ShouldExitOnBeforeSetError = false,
          ErrorNotificationMode = VerifierErrorNotificationMode.Notify,
          TreatWarningsAsErrors = false,
          ExecutionModes = VerifierExecutionModes.InstanceAndOnBeforeSetTriggers,
          ErrorContinuationMode = VerifierErrorContinuationMode.Continue,
          ShouldTreatEmptyStringAsNull = true
        };
#pragma warning restore 612,618
      }
    } 

    #region Implementation

    private void InitializeFrom(VerifierOptions verifierOptions) {
      _errorNotificationMode = verifierOptions.ErrorNotificationMode;
      _treatWarningsAsErrors = verifierOptions.TreatWarningsAsErrors;
      _shouldExitOnBeforeSetError = verifierOptions.ShouldExitOnBeforeSetError;
      _executionModes = verifierOptions.ExecutionModes;
      _errorContinuationMode = verifierOptions.ErrorContinuationMode;
      _shouldTreatEmptyStringAsNull = verifierOptions.ShouldTreatEmptyStringAsNull;
    }

    #endregion

    #region IRawVerifierOptions Members
    
    /// <summary>
    /// Raw members return stored values unchanged, including Inherit and null, so callers can tell
    /// an unset option from an explicit one.
    /// </summary>
    VerifierErrorContinuationMode IRawVerifierOptions.ErrorContinuationMode {
      get { return _errorContinuationMode; }
    }

    Boolean? IRawVerifierOptions.TreatWarningsAsErrors {
      get { return _treatWarningsAsErrors; }
    }

    VerifierExecutionModes IRawVerifierOptions.ExecutionModes {
      get { return _executionModes; }
    }

    VerifierErrorNotificationMode IRawVerifierOptions.ErrorNotificationMode {
      get { return _errorNotificationMode; }
    }

    Boolean? IRawVerifierOptions.ShouldExitOnBeforeSetError {
      get { return _shouldExitOnBeforeSetError; }
    }

    Boolean? IRawVerifierOptions.ShouldTreatEmptyStringAsNull {
      get { return _shouldTreatEmptyStringAsNull; }
    }
    #endregion

    #region private fields


    /// <summary>
    /// Parent link used for resolution; it can be assigned only internally, through Parent.
    /// </summary>
    private VerifierOptions _base;
    private Verifier _verifier;

    private VerifierErrorContinuationMode _errorContinuationMode;
    private Boolean? _treatWarningsAsErrors;
    private VerifierExecutionModes _executionModes;
    private VerifierErrorNotificationMode _errorNotificationMode;
    private Boolean? _shouldExitOnBeforeSetError;
    private Boolean? _shouldTreatEmptyStringAsNull;

    /// <summary>
    /// Built once at type initialization and shared by every options instance without a base; each
    /// SystemDefault read instead creates a new instance.
    /// </summary>
    private static VerifierOptions __systemDefault = SystemDefault;


    #endregion

}
}
