using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  /// <summary>
  /// Contains the results of a single verifier run.
  /// </summary>
  [DebuggerDisplay("{ResultCode}; {Message}; {Verifier.ApplicableType}")]
  [DataContract]
  public class VerifierResult {

    internal static IEnumerable<VerifierResult> EmptyResults = Enumerable.Empty<VerifierResult>();
    private VerifierResultCode _code;
    private String _message;
    private Verifier _verifier;
    private VerifierContext _verifierContext;
    private Object _targetInstance;
    private TriggerContext _triggerContext;
    private List<String> _propertyNames;

    /// <summary>
    /// Creates an instance of a VerifierResult
    /// </summary>
    /// <param name="ok"></param>
    public VerifierResult(Boolean ok)
      : this(ok, null, new string[0]) {
    }

    /// <summary>
    /// Creates an instance of a VerifierResult
    /// </summary>
    /// <param name="ok"></param>
    /// <param name="message"></param>
    /// <param name="propertyNames"></param>
    public VerifierResult(Boolean ok, String message, params string[] propertyNames)
      : this(ok ? VerifierResultCode.Ok : VerifierResultCode.Error, message, propertyNames) {
    }

    /// <summary>
    /// Creates an instance of a VerifierResult
    /// </summary>
    /// <param name="code"></param>
    public VerifierResult(VerifierResultCode code)
      : this(code, (String)null, new string[0]) {
    }

    /// <summary>
    /// Creates an instance of a VerifierResult
    /// </summary>
    /// <param name="code"></param>
    /// <param name="message"></param>
    /// <param name="propertyNames"></param>
    public VerifierResult(VerifierResultCode code, String message, params string[] propertyNames) {
      _code = code;
      _message = message;
      VerifierOptions = new VerifierOptions();
      // Must run after VerifierOptions is set, because it reads Verifier, which may build a
      // NullVerifier from Message.
      UpdatePropertyNames(propertyNames);
    }

    /// <summary>
    /// Creates an instance of a VerifierResult
    /// </summary>
    /// <param name="code"></param>
    /// <param name="errorMessageInfo"></param>
    /// <param name="propertyNames"></param>
    public VerifierResult(VerifierResultCode code, VerifierErrorMessageInfo errorMessageInfo, params string[] propertyNames) {
      _code = code;
      _message = errorMessageInfo.ToString();
      VerifierOptions = new VerifierOptions();
      UpdatePropertyNames(propertyNames);
    }

    /// <summary>
    /// An empty array leaves _propertyNames null, so PropertyNames later computes the names from
    /// the target instance.
    /// </summary>
    private void UpdatePropertyNames(string[] propertyNames) {
      if (propertyNames.Any()) {
        _propertyNames = propertyNames.ToList();
        // Reading Verifier here creates a NullVerifier when none is assigned yet, and the given
        // property names are registered as its triggers.
        Verifier.AddTriggers(propertyNames);
      }
    }

    /// <summary>
    /// VerifierOptions specific for this particular result.
    /// </summary>
    [DataMember]
    public VerifierOptions VerifierOptions { get; set; }

    /// <summary>
    /// Gets the ResultStatus - the primary property of the VerifierResult.
    /// </summary>
    [DataMember]
    public VerifierResultCode ResultCode {
      get { return _code; }
      internal set { _code = value; }
    }

    /// <summary>
    /// Gets the Verifier that produced this result
    /// </summary>
    public Verifier Verifier {
      get {
        // Created lazily from the current Message, so a result built with no verifier still has
        // one to report, with a null ApplicableType.
        if (_verifier == null){
          _verifier = new NullVerifier(Message);
        }
        return _verifier;
      }
      internal set {
        _verifier = value;
        // Chains this result's options to the verifier's options so unset values can come from the
        // verifier.
        VerifierOptions.Parent = _verifier.VerifierOptions;
      }
    }

    /// <summary>
    /// Gets the VerifierContext, if any, that was used to produce this result
    /// </summary>
    public VerifierContext VerifierContext {
      get { return _verifierContext; }
      internal set { _verifierContext = value; }
    }

    /// <summary>
    /// Gets the TriggerContext, if any, that was used to produce this result.
    /// </summary>
    public TriggerContext TriggerContext {
      get { return _triggerContext; }
      internal set { _triggerContext = value; }
    }

    /// <summary>
    /// Gets the target instance whose trigger caused this verifier  to run.
    /// </summary>
    public Object TargetInstance {
      get { return _targetInstance; }
      internal set { _targetInstance = value; }
    }

    /// <summary>
    /// Gets the Trigger MemberName that caused this verifier to run.
    /// </summary>
    public String TriggerMemberName {
      get {
        return (TriggerContext == null) ? string.Empty : TriggerContext.TriggerItem.MemberName;
      }
    }

    /// <summary>
    /// Targets that do not implement INotifyVerifierResults yield an empty list rather than null.
    /// </summary>
    internal List<String> CalculatePropertyNames() {
      var infoSource = TargetInstance as INotifyVerifierResults;
      if (infoSource == null) {
        return new List<string>();
      }
      return infoSource.GetPropertyNames(this).ToList();
    }

    /// <summary>
    /// Gets the message associated with this result.
    /// </summary>
    [DataMember]
    public string Message {
      get {
        // Reads the field, not the Verifier property, so getting Message never creates a
        // NullVerifier and cannot recurse through it.
        if (String.IsNullOrEmpty(_message)) {
          return (_verifier == null) ? string.Empty : _verifier.ErrorMessageInfo.ToString();
        } else {
          return _message;
        }
      }
      internal set { _message = value; }
    }

    /// <summary>
    /// Gets the set of properties that are affected by this result.
    /// </summary>
    [DataMember]
    public ICollection<string> PropertyNames {
      get {
        // Computed on first read and cached; later changes to TargetInstance do not refresh the
        // list.
        if (_propertyNames == null) {
          _propertyNames = CalculatePropertyNames();
        }
        return _propertyNames;
      }
      internal set { _propertyNames = value.ToList(); }
    }

    // Convenience Methods

    /// <summary>
    /// Refers to whether this result is successful, i.e. not an Error. 
    /// </summary>
    public bool IsOk {
      // Depends on the enum ordering: codes at or above Ok succeed. With TreatWarningsAsErrors,
      // OkWarning counts as not Ok.
      get {
        return VerifierOptions.TreatWarningsAsErrors
          ? (_code >= VerifierResultCode.Ok && _code != VerifierResultCode.OkWarning)
          : (_code >= VerifierResultCode.Ok);
      }
    }

    /// <summary>
    /// Refers to whether this result represents an error.
    /// </summary>
    public bool IsError {
      // The exact complement of IsOk, so with TreatWarningsAsErrors a warning is both IsWarning
      // and IsError.
      get {
        return VerifierOptions.TreatWarningsAsErrors
          ? (_code < VerifierResultCode.Ok || _code == VerifierResultCode.OkWarning)
          : (_code < VerifierResultCode.Ok);
      }
    }


    /// <summary>
    /// Refers to whether this result represents a warning, which is a condition that is 'not Ok' but also 'not an Error'. 
    /// </summary>
    public bool IsWarning {
      get { return (_code == VerifierResultCode.OkWarning); }
    }

    /// <summary>
    /// Refers to whether this result is marked 'NotApplicable'.
    /// </summary>
    public bool IsNotApplicable {
      get { return (_code == VerifierResultCode.OkNotApplicable); }
    }

    /// <summary>
    /// Refers to whether this result is marked 'Not Enough Data'.
    /// </summary>
    public bool IsInsufficientData {
      get { return (_code == VerifierResultCode.ErrorInsufficientData); }
    }

    /// <summary>
    /// Human readable representation.
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      return Message;
    }

  }


}
