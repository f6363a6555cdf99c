using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.Validation {
  /// <summary>
  /// List verifier class.  Used to verify a property
  /// is within the list specified.
  /// </summary>
  public class ListVerifier : PropertyValueVerifier  {

    /// <summary>
    /// Builds the args inline. A null shouldTreatEmptyStringAsNull leaves the choice to the base
    /// args.
    /// </summary>
    public ListVerifier(Type type, string propertyName, bool isRequired, IEnumerable list, 
      string displayName=null,  bool? shouldTreatEmptyStringAsNull = default(bool?)      
      )
      :
      base(new ListVerifierArgs(type, propertyName, isRequired, displayName, list, shouldTreatEmptyStringAsNull)) {
        
    }

    public ListVerifier(ListVerifierArgs args) : base(args) { }

    /// <summary>
    /// The list of approved values.
    /// </summary>
    public IEnumerable List {
      get { return TypedVerifierArgs.List; }
    }

    /// <summary>
    /// Called whenever this instance is added to the verifier engine
    /// </summary>
    protected override void OnVerifierEngineAttach() {

      // When no message is configured, the list-membership text is used
      // with the display name as its one parameter.
      if (string.IsNullOrEmpty(ErrorMessageInfo.ErrorMessage)) {
        ErrorMessageInfo.ErrorMessage = VerifierErrorMessageManager.VerifierInList;
        ErrorMessageInfo.SetParameters(DisplayName);
      }
    }

    /// <summary>
    /// Perform the actual verification
    /// </summary>
    /// <param name="itemToVerify">Instance of object to verify</param>
    /// <param name="valueToVerify">Value to verify</param>
    /// <param name="triggerContext">Context of the operation</param>
    /// <param name="verifierContext">Instance of verifier context</param>
    /// <returns>Verification result</returns>
    protected override VerifierResult VerifyValue(object itemToVerify, object valueToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {

      // Only membership is tested here. Null and required handling stay with the base verifier.
      VerifierResultCode resultCode = InList(valueToVerify) ? VerifierResultCode.Ok : VerifierResultCode.Error;
      // Create A Results Instance And Return It.
      return new VerifierResult(resultCode);
    }

    /// <summary>
    /// Typed version of <see cref="ListVerifierArgs"/> property
    /// </summary>
    public ListVerifierArgs TypedVerifierArgs {
      get { return (ListVerifierArgs)VerifierArgs; }
    }

    private bool InList(object valueToVerify) {
      // IList.Contains is used when available. Otherwise the list is scanned with Equals, for
      // example the value 3 against {1, 2, 3} returns true.
      var list = List as IList;
      if (list != null) {
        return list.Contains(valueToVerify);
      }

      foreach (var item in List) {
        // Calls Equals on each list item, so a null entry in a list that is not an IList would
        // throw.
        if (item.Equals(valueToVerify))
          return true;
      }
      return false;
    }
  }
}
