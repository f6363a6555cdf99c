/*
 * Holds a verifier's error message, an optional resource lookup and exactly three format
 * parameters, and turns them into the final message text. Setters pass through the attached
 * verifier's freeze check and clear the cached resolved text. UpdateDefaults fills only what the
 * user left empty, and ResolveErrorMessage prefers a resource string over the plain message before
 * formatting.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Validation {
  public class VerifierErrorMessageInfo {

    public VerifierErrorMessageInfo() {}
    public VerifierErrorMessageInfo(string errorMessage) : this() {
      ErrorMessage = errorMessage;
    }

    public bool IsEmpty {
      get { return string.IsNullOrEmpty(ErrorMessage) && string.IsNullOrEmpty(ResourceName); }
    }

    public ReadOnlyCollection<Object> Parameters {
      get { return _parameters.AsReadOnly(); }
    }

    [DataMember]
    public String ErrorMessage {
      get { return _errorMessage; }
      set { 
        ErrorIfFrozen();
        _errorMessage = value;
        IsDefaultErrorMessage = false;
        _resolvedErrorMessage = null; 
      }
    }

    [DataMember]
    public String ResourceName {
      get { return _resourceName; }
      set { 
        ErrorIfFrozen(); 
        _resourceName = value;
        _resolvedErrorMessage = null;
      }
    }

    public Type ResourceType {
      get { return _resourceType; }
      set {
        ErrorIfFrozen();
        _resourceType = value;
        _resolvedErrorMessage = null;
      }
    }

    public Boolean IsDefaultErrorMessage { get; private set; }

    internal void UpdateDefaults(string errorMessage, params Object[] parameters) {

      // Only an empty message is replaced, so a message the user set is kept; the flag is set
      // after the assignment because the ErrorMessage setter resets it to false.
      if (string.IsNullOrEmpty(ErrorMessage)) {
        ErrorMessage = errorMessage;
        IsDefaultErrorMessage = true;
      }

      if (Parameters.Count == 0) {
        SetParameters(parameters);
      }
    }

    /// <summary>
    /// Pads or trims to exactly three values: {"Age"} becomes {"Age", "", ""}, and five values keep
    /// only the first three.
    /// </summary>
    protected internal void SetParameters(params Object[] parameters) {
      ErrorIfFrozen();
      // 3 parameters required
      var parms = parameters.Concat(new object[] { "","","" }).Take(3).ToList();
      _parameters.Clear();
      _parameters.AddRange(parms);
      _resolvedErrorMessage = null;
    }

    internal String ResolveErrorMessage() {
      // The cached text is reused only while the verifier is attached to an engine; otherwise it
      // is rebuilt on every call.
      if ( _resolvedErrorMessage == null || 
          Verifier == null || Verifier.VerifierEngine == null ) {
        String resolved = null;
        if (!String.IsNullOrEmpty(ResourceName)) {
          resolved = VerifierErrorMessageManager.GetString(ResourceType,ResourceName);
        }
        if (resolved == null) {
          resolved = ErrorMessage ?? String.Empty;
        }
        // Placeholders {0} to {2} map to the three stored parameters.
        _resolvedErrorMessage = String.Format(resolved, Parameters.ToArray());
      }
      return _resolvedErrorMessage;
    }

    public override String ToString() {
      return ResolveErrorMessage();
    }

    protected void ErrorIfFrozen() {
      if ( Verifier != null ) {
        Verifier.ErrorIfFrozen();
      }
    }

    protected internal Verifier Verifier {
      get { return _verifier; }
      set { _verifier = value; }
    }

    private List<Object> _parameters = new List<object>();
    private String _errorMessage;
    private String _resourceName;
    private Type _resourceType;
    private Verifier _verifier;
    private String _resolvedErrorMessage;
  }
}
