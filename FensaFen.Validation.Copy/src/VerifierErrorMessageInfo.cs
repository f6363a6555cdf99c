namespace FensaFen.Validation
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Runtime.Serialization;
  using FensaFen.Core;

  /// <summary>
  /// Immutable container for verifier error message data.
  /// </summary>
  public class VerifierErrorMessageInfo {

    /// <summary>
    /// Constructor
    /// </summary>
    public VerifierErrorMessageInfo() {}
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="errorMessage"> A literial error message.</param>
    public VerifierErrorMessageInfo(string errorMessage) : this() {
      this.ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Whether this instance is empty or not. A default instance
    /// is considered empty.
    /// </summary>
    public bool IsEmpty => String.IsNullOrEmpty(this.ErrorMessage) && String.IsNullOrEmpty(this.ResourceName);
    /// <summary>
    /// Collection of parameters that are valid for this specific error message. (The number of these
    /// will vary by the specific format error message.)
    /// 
    /// Note that these need to be quite primitive and serializable. Because we must support serialization this rules out using things like delegates here.
    /// </summary>
    public ReadOnlyCollection<object> Parameters => _parameters.AsReadOnly();

    List<object> _parameters = new List<object>();
    Verifier _verifier;
    string _errorMessage;
    string _resourceName;
    Type _resourceType;
    string _resolvedErrorMessage;

    /// <summary>
    /// ToString override.
    /// </summary>
    /// <returns>The fully resolved error message.</returns>
    public override string ToString() {
      return this.ResolveErrorMessage();
    }

    /// <summary>
    /// Literal Error Message. This message may contain any number of format placeholders, depending
    /// on the specific validator. Providing the error message will override any specification
    /// that you provide for a <see cref="ResourceName"/>.
    /// </summary>
    [DataMember]
    public string ErrorMessage {
      get { return this._errorMessage; }
      set {
        this.ErrorIfFrozen();
        _errorMessage = value;
        // Any explicit assignment, even of the same text, marks the message as user-supplied. This
        // changes how null values are reported in PropertyValueVerifier.
        IsDefaultErrorMessage = false;
        this._resolvedErrorMessage = null;
      }
    }
    /// <summary>
    /// The name of a localized resource.  This value supports internationalization.
    /// </summary>
    [DataMember]
    public string ResourceName {
      get { return this._resourceName; }
      set {
        this.ErrorIfFrozen();
        this._resourceName = value;
        this._resolvedErrorMessage = null;
      }
    }
    /// <summary>
    /// The type of the resource being used.
    /// </summary>
    public Type ResourceType {
      get { return this._resourceType; }
      set {
        this.ErrorIfFrozen();
        _resourceType = value;
        this._resolvedErrorMessage = null;
      }
    }
    /// <summary>
    /// Whether this instance is the default error message for the specific 
    /// verifier type.
    /// </summary>
    public bool IsDefaultErrorMessage { get; private set; }

    /// <summary>
    /// Fills in only what the caller left unset. A user-supplied message or parameter list is never
    /// overwritten.
    /// </summary>
    internal void UpdateDefaults(string errorMessage, params object[] parameters) {
      if (String.IsNullOrEmpty(this.ErrorMessage)) {
        this.ErrorMessage = errorMessage;
        // This is set after the ErrorMessage setter, because that setter always clears the flag.
        this.IsDefaultErrorMessage = true;
      }
      if (this.Parameters.Count == 0) {
        this.SetParameters(parameters);
      }
    }
    /// <summary>
    /// Allows you to set the parameters that will be used to fill in the "format" argument when the error message is resolved. 
    /// This number of parameters specified
    /// will vary by the specific verifier because the number of template placeholders in the ErrorMessage
    /// will range from zero to many, depending on the semantics of the verifier itself.
    /// </summary>
    /// <param name="parameters">A variable number of argument. Note that this method requires the use of arrays without 
    /// the default parameter syntax that 
    /// is built into C#. Also note, that these arguments need to be quite primitive and serializable. Because we must support serialization this rules out using things like delegates here.</param>
    protected internal void SetParameters(params object[] parameters) {
      this.ErrorIfFrozen();
      // Parameters are always padded or trimmed to exactly three. For example, ("Age", 5) becomes
      // ["Age", 5, ""], so format strings may use {0} to {2} without throwing. Any fourth or later
      // argument is dropped.
      var pList = parameters.Concat(new object[3]{ "", "", "" }).Take(3).ToList();
      _parameters.Clear();
      _parameters.AddRange(pList);
      this._resolvedErrorMessage = null;
    }
    /// <summary>
    /// The cached text is reused only while a verifier with an engine is attached. Otherwise the
    /// message is rebuilt on every call, which picks up culture or resource changes.
    /// </summary>
    internal string ResolveErrorMessage() {
      if (
        this._resolvedErrorMessage == null
        || this.Verifier == null 
        || this.Verifier.VerifierEngine == null
      ) {
        string format = null;
        // A ResourceName that resolves takes precedence over ErrorMessage. ErrorMessage, or an
        // empty string, is used only when the resource lookup returns null.
        if (!string.IsNullOrEmpty(this.ResourceName)) {
          format = VerifierErrorMessageManager.GetString(this.ResourceType, this.ResourceName);
        }
        if (format == null) {
          format = this.ErrorMessage ?? string.Empty;
        }
        // Any braces in the format that do not match a parameter make string.Format throw a
        // FormatException.
        this._resolvedErrorMessage = string.Format(format, this.Parameters.ToArray());
      }
      return this._resolvedErrorMessage;
    }
    /// <summary>
    /// Throws an exception if this instance a frozen.
    /// </summary>
    protected void ErrorIfFrozen() {
      // Freezing is enforced only through the owning verifier. A detached instance is always
      // mutable.
      if (this.Verifier != null) {
        this.Verifier.ErrorIfFrozen();
      }
    }

    /// <summary>
    /// The <see cref="Verifier"/> associated with instance.
    /// </summary>
    protected internal Verifier Verifier {
      get { return this._verifier; }
      set { this._verifier = value; }
    }
  }
}
