/*
 * Records the outcome of one verifier run: a result code, a message, and links to the verifier,
 * contexts and target instance, which the engine fills in through internal setters. Its own
 * VerifierOptions gets the verifier's options as parent when the verifier is set, and
 * TreatWarningsAsErrors there decides whether a warning counts as an error. Message falls back to
 * the verifier's error text and Verifier falls back to a NullVerifier. Property names come either
 * from the constructor or from the target instance through INotifyVerifierResults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  [DebuggerDisplay("{ResultCode}; {Message}; {Verifier.ApplicableType}")]
  [DataContract]
  public class VerifierResult {
    
    public VerifierResult(bool ok) : this(ok, null) { }
    public VerifierResult(bool ok, string message, params string[] propertyNames) : this(ok ? VerifierResultCode.Ok : VerifierResultCode.Error, message, propertyNames) { }
    public VerifierResult(VerifierResultCode code) : this(code, (string)null) { }
    public VerifierResult(VerifierResultCode code, string message, params string[] propertyNames) { 
      _code = code; 
      _message = message;
      VerifierOptions = new VerifierOptions();
      UpdatePropertyNames(propertyNames); 
    }
    public VerifierResult(VerifierResultCode code, VerifierErrorMessageInfo errorMessageInfo, params string[] propertyNames) {
      _code = code;
      _message = errorMessageInfo.ToString();
      VerifierOptions = new VerifierOptions();
      UpdatePropertyNames(propertyNames);
    }

    [DataMember]
    public VerifierOptions VerifierOptions { get; set; }

    private void UpdatePropertyNames(string[] propertyNames) {
      // Property names given here become the result's PropertyNames and are also added as triggers
      // on its Verifier, which is a NullVerifier built from the message when none has been set
      // yet.
      if (propertyNames.Any()) {
        _propertyNames = propertyNames.ToList();
        Verifier.AddTriggers(propertyNames);
      }
    }

    [DataMember]
    public VerifierResultCode ResultCode {
      get { return _code; }
      internal set { _code = value; }
    }

    public Verifier Verifier {
      get {
        // Created lazily so this property is never null; Message reads the backing field rather
        // than this property, so building the NullVerifier does not recurse.
        if (_verifier == null) {
          _verifier = new NullVerifier(Message);
        }
        return _verifier; 
      }
      internal set { 
        _verifier = value;
        // Links this result's options to the verifier's options as their parent.
        VerifierOptions.Parent = _verifier.VerifierOptions;
      }
    }

    public VerifierContext VerifierContext {
      get { return _verifierContext; }
      internal set { _verifierContext = value; }
    }

    public TriggerContext TriggerContext {
      get { return _triggerContext; }
      internal set { _triggerContext = value; }
    }

    public Object TargetInstance {
      get { return _targetInstance; }
      internal set { _targetInstance = value; }
    }
    
    [DataMember]
    public string Message {
      
      get {
        // An empty stored message falls back to the verifier's error text, but only if a verifier
        // was actually assigned; otherwise it gives the empty string.
        return String.IsNullOrEmpty(_message)
          ? _verifier != null ? _verifier.ErrorMessageInfo.ToString() : String.Empty
          : _message;
      }
      internal set { _message = value; }
    }

    public String TriggerMemberName {
      get { return (TriggerContext == null) ? String.Empty : TriggerContext.TriggerItem.MemberName; }
    }

    [DataMember]
    public ICollection<string> PropertyNames {
      get {
        // Computed once and cached, even when the list is empty, so a TargetInstance set after the
        // first read is never consulted.
        if (_propertyNames == null) {
          _propertyNames = CalculatePropertyNames();
        }
        return _propertyNames;
      }
      internal set {
        _propertyNames = value.ToList();
      }
    }

    public Boolean IsOk {
      get { 
        // Codes at or above Ok count as ok; with warnings treated as errors, OkWarning (4) is
        // excluded, so it reads IsOk false and IsError true.
        if ( VerifierOptions.TreatWarningsAsErrors ) {
          return (_code >= VerifierResultCode.Ok) && (_code != VerifierResultCode.OkWarning);
        } else {
          return (_code >= VerifierResultCode.Ok);
        }
      }
    }
    
    public Boolean IsError { 
      get {
        if ( VerifierOptions.TreatWarningsAsErrors ) {
          return (_code < VerifierResultCode.Ok) || (_code == VerifierResultCode.OkWarning);
        } else {
          return (_code < VerifierResultCode.Ok);
        }
      }
    }

    public Boolean IsWarning {
      get {
        return (_code == VerifierResultCode.OkWarning);
      }
    }

    public Boolean IsNotApplicable {
      get { return (_code == VerifierResultCode.OkNotApplicable); }
    }

    public Boolean IsInsufficientData {
      get { return (_code == VerifierResultCode.ErrorInsufficientData); }
    }
    
    public override String ToString() {
      return Message;
    }
  
    public override bool Equals(object obj) {
      VerifierResult that = obj as VerifierResult;
      if (that == null) return false;
      // Two results are equal when code and message match, whatever their verifier or target;
      // GetHashCode mixes the same two values so it agrees.
      if (this == obj) return true;
      
      // Note: we do not include triggerContext in the equals evaluation here because
      // if we are in an "EndOfBatchState" context is not exactly what we want. Basically
      // the error may have occured on a different time of instance.
      return (_code == that._code) 
          && (Object.Equals(Message, that.Message));
         
    }

    public override int GetHashCode() {
      return _code.GetHashCode() ^ Message.GetHashCode();
    }

    internal List<string> CalculatePropertyNames() {
      var notify = TargetInstance as INotifyVerifierResults;
      
      if (notify == null) return new List<string>();
      
      return notify.GetPropertyNames(this).ToList();
    }

    internal static IEnumerable<VerifierResult> EmptyResults = Enumerable.Empty<VerifierResult>();

    private VerifierResultCode _code;
    private String _message;
    private Verifier _verifier;
    private VerifierContext _verifierContext;
    private Object _targetInstance;
    private TriggerContext _triggerContext;
    private List<string> _propertyNames;
 
  }
}
