using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Contains a collection of non-exception validation results.
  /// </summary>
  [DataContract]
  public class VerifierResultCollection : Collection<VerifierResult> {

    /// <summary>
    /// Constructs an instance and is able to determine whether the collection as a whole is valid.
    /// </summary>
    public VerifierResultCollection() {
    }

    /// <summary>
    /// Constructs an instance from an IEnumerable
    /// </summary>
    /// <param name="verifierResultCollection"></param>
    public VerifierResultCollection(VerifierResultCollection verifierResultCollection) {
      foreach (var vr in verifierResultCollection) {
        Add(vr);
      }
    }

    /// <summary>
    /// Constructs an instance from an IEnumerable
    /// </summary>
    /// <param name="verifierResults"></param>
    public VerifierResultCollection(IEnumerable<VerifierResult> verifierResults) {
      foreach (var vr in verifierResults) {
        Add(vr);
      }
    }

    /// <summary>
    /// Determines whether the collection as a whole is valid.
    /// </summary>
    /// <returns></returns>
    public VerifierResultCode VerifierCode {
      // Error returns at once; ErrorInsufficientData is remembered but may still be overtaken by a
      // later Error. An empty collection gives Ok. For example, results [Ok,
      // ErrorInsufficientData, Ok] give ErrorInsufficientData.
      get {
        VerifierResultCode resultCode = VerifierResultCode.Ok;
        foreach (var vr in this) {
          var currentCode = vr.ResultCode;
          if (currentCode == VerifierResultCode.Error ) {
            return currentCode;
          } else if (currentCode == VerifierResultCode.ErrorInsufficientData) {
            resultCode = VerifierResultCode.ErrorInsufficientData;
          }
        }
        return resultCode;
      }
    }

    /// <summary>
    /// Whether the collection was processed incompletely because a previous error stopped any further verifier execution.
    /// </summary>
    public bool WasStopped { get; internal set; }

    /// <summary>
    /// Uses VerifierCode and ignores TreatWarningsAsErrors, so Ok can be true while HasErrors is
    /// also true when warnings count as errors.
    /// </summary>
    public bool Ok{
      get { return (VerifierCode >= VerifierResultCode.Ok); }
    }

    public bool HasErrors{
      get { return Items.Any(vr => vr.IsError); }
    }

    public VerifierResultCollection Errors{
      get{
        var errs = Items.Where(vr => vr.IsError);
        return new VerifierResultCollection(errs);
      }
    }

    public VerifierResultCollection Warnings {
      get {
        var warnings = Items.Where(vr => vr.IsWarning);
        return new VerifierResultCollection(warnings);
      }
    }

    /// <summary>
    /// An empty code list matches nothing.
    /// </summary>
    public VerifierResultCollection FindAll(params VerifierResultCode[] verifierResultCodes) {
      
      var results = from vr in Items
                    where verifierResultCodes.Contains(vr.ResultCode)
                    select vr;
      return new VerifierResultCollection(results);
    }

    public VerifierResultCollection FindAll(Type applicableType, Type verifierType, String propertyName) {
      return FindAll(BuildPredicate(applicableType, verifierType, propertyName));
    }

    public VerifierResultCollection FindAll(Predicate<VerifierResult> predicate) {
      var results = from vr in Items
                    where predicate(vr)
                    select vr;
      return new VerifierResultCollection(results);
    }

    public VerifierResult Find(Type applicableType, Type verifierType, String propertyName) {
      return Find(BuildPredicate(applicableType, verifierType, propertyName));
    }

    public VerifierResult Find(Predicate<VerifierResult> predicate) {
      return  Items.FirstOrDefault(vr => predicate(vr));
    }

    public VerifierResult Find(Verifier verifier) {
       return Items.FirstOrDefault(vr => vr.Verifier == verifier);
    }
    
    /// <summary>
    /// A null type skips that check. A property name limits matches to PropertyValueVerifier
    /// results, so passing one excludes every other kind of verifier.
    /// </summary>
    private Predicate<VerifierResult> BuildPredicate(Type applicableType, Type verifierType,  String propertyName) {
      Predicate<VerifierResult> basePred;
      if (verifierType == null && applicableType == null) {
        basePred = pResult => true;
      } else if (verifierType == null) {
        // Results without an assigned verifier get a NullVerifier here, so ApplicableType may be
        // null, and IsAssignableFrom(null) is false.
        basePred = pResult => applicableType.IsAssignableFrom(pResult.Verifier.ApplicableType);
      } else if (applicableType == null) {
        basePred = pResult => verifierType.IsAssignableFrom(pResult.Verifier.GetType());
      } else {
        basePred = pResult => (verifierType.IsAssignableFrom(pResult.Verifier.GetType()) &&
                               applicableType.IsAssignableFrom(pResult.Verifier.ApplicableType));
      }

      if (!String.IsNullOrEmpty(propertyName)) {
         return (pResult) => {
          var pvResult = pResult.Verifier as PropertyValueVerifier;
          return ((pvResult != null) &&
                  (pvResult.PropertyName.Equals(propertyName)) &&
                  (basePred(pResult)));
        };
      } else {
        return basePred;
      }
    }
  }

  /// <summary>
  /// Represents the non-success of a single validation.
  /// </summary>
  public class VerifierResultException : Exception {

    /// <summary>
    /// Create a new instance of a VerifierResultException
    /// </summary>
    /// <param name="verifierResult"></param>
    public VerifierResultException(VerifierResult verifierResult)
      : base (verifierResult.Message){
      _verifierResultCollection = new VerifierResultCollection();
      _verifierResultCollection.Add(verifierResult);
    }


    /// <summary>
    /// Create a new instance of a VerifierResultException
    /// </summary>
    /// <param name="verifierResults"></param>
    public VerifierResultException(IEnumerable<VerifierResult> verifierResults)
      : base(
           verifierResults.Where(vr => vr.IsError ).Select(vr => vr.Message).ToAggregateString("\n")) {
      _verifierResultCollection = new VerifierResultCollection(verifierResults);
    }
    private VerifierResultCollection _verifierResultCollection;

    /// <summary>
    /// The collection of ValidationResults associated with this exception.
    /// </summary>
    public VerifierResultCollection VerifierResults{
      get {
        if (_verifierResultCollection == null) {
          _verifierResultCollection = new VerifierResultCollection();
        }
        return _verifierResultCollection;
      }
    }
  }
}
