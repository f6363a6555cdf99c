using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Represents a collection of <see cref="VerifierResult"/> objects.
  /// </summary>
  [Serializable]
  public class VerifierResultCollection : Collection<VerifierResult> {

    #region VerifierCode

    /// <summary>
    ///   Retrieves the worst <see cref="VerifierResultCode"/> held in the collection.
    /// </summary>
    /// <value>The verifier code.</value>
    public VerifierResultCode VerifierCode {
      // An empty collection reports Ok.
      get {
        VerifierResultCode worstCode = VerifierResultCode.Ok;
        foreach (VerifierResult result in this.Items) {
          VerifierResultCode resultCode = result.ResultCode;
          switch (resultCode) {
            // Error is the most severe code, so the scan stops at the first one;
            // ErrorInsufficientData is only remembered in case no Error follows.
            case VerifierResultCode.Error:
              return resultCode;
            case VerifierResultCode.ErrorInsufficientData:
              // Warning and not-applicable codes never change the answer, so a collection of only
              // warnings reports Ok, not OkWarning.
              worstCode = VerifierResultCode.ErrorInsufficientData;
              break;
          }
        }
        return worstCode;
      }
    }

    #endregion

    #region AreOk

    /// <summary>
    ///   Convenience property indicating whether this verifier's result indicates everything is OK.
    /// </summary>
    /// <value><c>true</c> if all results are ok; otherwise, <c>false</c>.</value>
    public bool AreOk {
      // Because VerifierCode only ever returns Ok or an error code, this is true exactly when no
      // result is an error.
      get { return (this.VerifierCode >= VerifierResultCode.Ok); }
    }

    #endregion

    #region LastResult

    /// <summary>
    /// Returns the last result in the collection.
    /// </summary>
    public VerifierResult LastResult {
      get {
        int count = this.Items.Count;
        if (count == 0)
          return null;
        // Index count - 1 is the most recently added item; e.g. with 3 items it returns Items[2].
        return this.Items[count - 1];
      }
    }

    #endregion
    
    #region Errors

    /// <summary>
    /// Convenience property returning a list of verifier results that are 'bad'.
    /// </summary>
    public ReadOnlyCollection<VerifierResult> Errors {
      // The read-only wrapper sits over a fresh filtered collection, so later additions to this
      // collection do not appear in it.
      get { return new ReadOnlyCollection<VerifierResult>(this.FindAll(pResult => pResult.IsError)); }
    }

    #endregion

    #region Warnings

    /// <summary>
    /// Convenience property returning a list of verifier results that are warnings.
    /// </summary>
    public ReadOnlyCollection<VerifierResult> Warnings {
      get { return new ReadOnlyCollection<VerifierResult>(this.FindAll(pResult => pResult.IsWarning)); }
    } 

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResultCollection"/> class.
    /// </summary>
    public VerifierResultCollection()
      : base() {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResultCollection"/> class.
    /// </summary>
    /// <param name="pVerifierResultCollection">The verifier result collection.</param>
    public VerifierResultCollection(VerifierResultCollection pVerifierResultCollection)
      : base() {

      // Copies references into a new list; the results themselves are shared with the source. A
      // null argument throws here.
      foreach (var result in pVerifierResultCollection) {
        this.Add(result);
      }
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResultCollection"/> class.
    /// </summary>
    /// <param name="pResults">The results collection.</param>
    public VerifierResultCollection(IEnumerable<VerifierResult> pResults)
      : base() {

      foreach (var result in pResults) {
        this.Add(result);
      }
    }

    #endregion

    #region Other Public Members
    /// <summary>
    /// Gets the first error description in this collection, or String.Empty if there are no errors.
    /// </summary>
    /// <returns>The first error description in this collection, or String.Empty if there are no errors.</returns>
    public string GetFirstErrorDescription() {
      // Uses !IsOk, so warnings are skipped and only Error or ErrorInsufficientData results are
      // considered.
      VerifierResult first = this.Find(pResult => !pResult.IsOk);
      if (first == null)
        return string.Empty;
      else
        return first.Description;
    }

    /// <summary>
    /// Searches for VerifierResults with a code matching the specified codes and returns all matching VerifierResults.
    /// </summary>
    /// <returns>A VerifierResultCollection containing all VerifierResults in the current 
    /// <see cref="VerifierResultCollection"/> that have a <see cref="VerifierResult.ResultCode"/> of the specified codes; otherwise, the
    /// empty VerifierResultCollection.</returns>
    /// <remarks>
    /// The collection returned is a new collection, regardless of whether or not any VerifierResults match the supplied code.  If none
    /// match, the returned VerifierResultCollection will be empty.
    /// </remarks>
    public VerifierResultCollection FindAll(params VerifierResultCode[] pResultCodes) {
      // Cast to IList to use its Contains on the array, which compares boxed codes with Equals. An
      // empty code list matches nothing.
      IList resultCodes = pResultCodes;
      return this.FindAll(pResult => resultCodes.Contains(pResult.ResultCode));
    }

    /// <summary>
    /// Searches for VerifierResults that match the conditions defined by the specified predicate, and returns the results as a new VerifierResultCollection.
    /// </summary>
    /// <param name="pPredicate">The Predicate delegate that defines the conditions of the VerifierResults to search for.</param>
    /// <returns>
    /// A VerifierResultCollection containing all VerifierResults in the current 
    /// <see cref="VerifierResultCollection"/> that match the conditions defined by the specified predicate; otherwise, 
    /// the empty VerifierResultCollection.</returns>
    public VerifierResultCollection FindAll(Predicate<VerifierResult> pPredicate) {
      var results = new VerifierResultCollection();

      // Preserves the original order of results in the returned collection.
      foreach (var result in this.Items) {
        if (pPredicate(result)) {
          results.Add(result);
        }
      }

      return results;
    }

    /// <summary>
    /// Searches for a VerifierResult matching the constraints supplied and returns all matching items.
    /// </summary>
    /// <param name="pApplicableType">Applicable type constraint, specifying that any verifier checked must apply to 
    /// a type equal to or derived from this type in order to be considered. If null, this constraint is ignored.</param>
    /// <param name="pVerifierType">Verifier type constraint, specifying that any checked verifier must be of type equal 
    /// to or derived from this type. If null, this constraint is ignored.</param>
    /// <param name="pPropertyName">Property name constraint, specifying that any <see cref="PropertyValueVerifier"/> checked 
    /// must apply to a property with a name equal to this property name. If null or empty, this constraint is ignored.</param>
    /// <returns>
    /// A VerifierResultCollection containing all matching VerifierResults in the current <see cref="VerifierResultCollection"/>; otherwise, 
    /// the empty VerifierResultCollection.</returns>
    public VerifierResultCollection FindAll(Type pApplicableType, Type pVerifierType, string pPropertyName) {
      return this.FindAll(this.BuildPredicate(pApplicableType, pVerifierType, pPropertyName));
    }
    /// <summary>
    /// Searches for the first VerifierResult that matches the conditions defined by the specified predicate, and returns the first VerifierResult; otherwise, null.
    /// </summary>
    /// <param name="pPredicate">The Predicate delegate that defines the conditions of the VerifierResult to search for.</param>
    /// <returns>
    /// The first VerifierResult that matches the conditions defined by the specified predicate, if found; otherwise, null.</returns>
    public VerifierResult Find(Predicate<VerifierResult> pPredicate) {
      // Returns the first match in insertion order, or null if none; an empty collection always
      // yields null.
      foreach (var result in this.Items) {
        if (pPredicate(result))
          return result;
      }

      return null;
    }

    /// <summary>
    /// Searches for the first VerifierResult that matches the constraints supplied, and returns the first VerifierResult; otherwise, null.
    /// </summary>
    /// <param name="pApplicableType">Applicable type constraint, specifying that any verifier checked must apply to 
    /// a type equal to or derived from this type in order to be considered. If null, this constraint is ignored.</param>
    /// <param name="pVerifierType">Verifier type constraint, specifying that any checked verifier must be of type equal 
    /// to or derived from this type. If null, this constraint is ignored.</param>
    /// <param name="pPropertyName">Property name constraint, specifying that any <see cref="PropertyValueVerifier"/> checked 
    /// must apply to a property with a name equal to this property name. If null or empty, this constraint is ignored.</param>
    /// <returns>
    /// The first VerifierResult that matches the constraints supplied, if found; otherwise, null.</returns>
    public VerifierResult Find(Type pApplicableType, Type pVerifierType, string pPropertyName) {
      return this.Find(this.BuildPredicate(pApplicableType, pVerifierType, pPropertyName));
    }

    /// <summary>
    ///   Retrieves the <see cref="VerifierResult"/> created by the specified <see cref="Verifier"/>; otherwise, null if no such result exists.
    /// </summary>
    /// <param name="pVerifier">The <see cref="Verifier" />.</param>
    /// <returns>The <see cref="VerifierResult" /> created by the specified <see cref="Verifier" />; otherwise, null if no such result exists.</returns>
    public VerifierResult Find(Verifier pVerifier) {
        // Compares references, so only the exact verifier instance matches; results whose verifier
        // is not yet set match only a null argument.
        return this.Find(pVerifierResult => pVerifierResult.Verifier == pVerifier);
    }

    private Predicate<VerifierResult> BuildPredicate(Type pApplicableType, Type pVerifierType, string pPropertyName) {
      Predicate<VerifierResult> basePred;
      if (pVerifierType == null && pApplicableType == null) {
        // Null for everything means everything, so eliminate one level of checking for each result.
        basePred = pResult => true;
      }
      else if (pVerifierType == null) {
        // The type filters read pResult.Verifier, so they assume every result has its verifier
        // set.
        basePred = pResult => pApplicableType.IsAssignableFrom(pResult.Verifier.ApplicableType);
      }
      else if (pApplicableType == null) {
        basePred = pResult => pVerifierType.IsAssignableFrom(pResult.Verifier.GetType());
      }
      else {
        // Both constraints must hold; the applicable type test accepts the constraint type or any
        // type derived from it.
        basePred = pResult => pVerifierType.IsAssignableFrom(pResult.Verifier.GetType()) && pApplicableType.IsAssignableFrom(pResult.Verifier.ApplicableType);
      }

      // The property name check is wrapped around the type predicate, so non-PropertyValueVerifier
      // results are rejected before the type checks run.
      if (!string.IsNullOrEmpty(pPropertyName)) {
        var origPred = basePred;
        basePred = pResult => {
          var pVerifier = pResult.Verifier as PropertyValueVerifier;
          // Property names are compared with ordinal, case-sensitive equality.
          return pVerifier != null && pVerifier.PropertyName.Equals(pPropertyName) && origPred(pResult);
        };
      }

      return basePred;
    }
    #endregion
  }
}
