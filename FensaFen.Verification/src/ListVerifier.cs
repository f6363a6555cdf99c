using System;
using System.Collections;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Verifies that the property's value is contained in the passed in list.
  /// For this usage, an IEnumerable object is passed in through the constructor.
  /// </summary>
  public class ListVerifier : PropertyValueVerifier {
    /// <summary>
    /// List used for comparison
    /// </summary>
    public IEnumerable List => TypedVerifierArgs.List;

    /// <summary>
    /// Descibes the rule this verifier verifies
    /// </summary>
    public override String Description => String.Format(VerifierErrorsResource.VerifierInList, DisplayName);

    /// <summary>
    /// Strongly typed args property for this instance
    /// </summary>
    public ListVerifierArgs TypedVerifierArgs => (ListVerifierArgs) VerifierArgs;

    #region Constructors

    /// <summary>
    /// Constructs an instance that verifies values are in an IEnumerable
    /// </summary>
    /// <param name="pType">Type whose property to verify</param>
    /// <param name="pPropertyName">Name of the property that will be verified.</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pList">List of values to include in the search</param>
    public ListVerifier(Type pType, String pPropertyName, Boolean pIsRequired, IEnumerable pList) :
      base(new ListVerifierArgs(pType, pPropertyName, pIsRequired, null, pList)) {
    }

    /// <summary>
    /// Constructs an instance that verifies values are in an IEnumerable
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor object for a property that will be verified</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pList">List of values to include in the search</param>
    public ListVerifier(PropertyDescriptor pPropertyDescriptor, Boolean pIsRequired, IEnumerable pList) :
      base(new ListVerifierArgs(pPropertyDescriptor, pIsRequired, null, pList)) {
    }

    /// <summary>
    /// Constructs an instance that verifies values are in an IEnumerable
    /// </summary>
    /// <param name="pArgs">Configuration details for the verifier</param>
    public ListVerifier(ListVerifierArgs pArgs) : base(new ListVerifierArgs(pArgs)) {
    }

    #endregion Constructors

    /// <summary>
    /// Performs the value verificationg against the configured IEnumerable
    /// </summary>
    /// <param name="pItemToVerify">Item whose properties should be verified</param>
    /// <param name="pValueToVerify">Value to be verified</param>
    /// <param name="pTriggerContext">Context within which the verification is triggered</param>
    /// <param name="pVerifierContext">Context details from the VerifierEngine</param>
    /// <returns>VerifierResult of whether or not the PropertyValue passes verification</returns>
    protected override VerifierResult VerifyValue(object pItemToVerify, object pValueToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {

        // Only success or failure is reported; no message is attached to the result.
        VerifierResultCode resultCode = InList(pValueToVerify) ? VerifierResultCode.Success : VerifierResultCode.Fail;

      return new VerifierResult(resultCode); 
    }

    /// <summary>
    /// Null is a member only if the list itself contains null; usually null is handled earlier by
    /// the base class as a missing value.
    /// </summary>
    private Boolean InList(object pValueToVerify) {

      // IList.Contains can use the collection's own lookup instead of walking through every
      // element.
      var ilist = List as IList;
      if (ilist != null) {
        return ilist.Contains(pValueToVerify);
      }

      // Object.Equals compares without type conversion, so a boxed int 5 does not match a long 5.
      foreach (object o in List) {
        if (Object.Equals(o, pValueToVerify)) {
          return true;
        }
      }
      // An empty list, or no match, fails every non-null value.
      return false;
    }
  }
}
