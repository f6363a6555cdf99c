/*
 * Collects verifier results and summarizes them: an overall code, ok and error flags, and filtered
 * views by code, by predicate, or by verifier type, applicable type and property name. Every
 * filter returns a new collection holding the same result objects, so adding to or removing from
 * it leaves this one unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  [DataContract]
  public class VerifierResultCollection : Collection<VerifierResult> {
    public VerifierResultCollection() : base() {
    }

    public VerifierResultCollection(VerifierResultCollection verifierResultCollection) : base() {
      foreach (var result in verifierResultCollection) {
        Add(result);
      }
    }

    public VerifierResultCollection(IEnumerable<VerifierResult> verifierResults) : base() {
      foreach (var result in verifierResults) {
        Add(result);
      }
    }

    public VerifierResultCode VerifierCode {
      get {
        // Error returns at once; otherwise any ErrorInsufficientData makes the code
        // ErrorInsufficientData, and all other codes, warnings and not-applicable included, leave
        // Ok. So codes Ok, OkWarning and ErrorInsufficientData give ErrorInsufficientData, and an
        // empty collection gives Ok.
        var minCode = VerifierResultCode.Ok;
        foreach (var result in this.Items) {
          var resultCode = result.ResultCode;
          if (resultCode == VerifierResultCode.Error) {
            return resultCode;
          } else if (resultCode == VerifierResultCode.ErrorInsufficientData) {
            minCode = VerifierResultCode.ErrorInsufficientData;
          }
        }
        return minCode;
      }
    }

    public Boolean WasStopped { get; internal set; }

    public Boolean Ok {
      // Looks only at result codes, so a warning never makes this false, whereas HasErrors and
      // Errors go through IsError, which honours TreatWarningsAsErrors.
      get { return (VerifierCode >= VerifierResultCode.Ok); }
    }
    
    public Boolean HasErrors {
      get { return (Items.Any(vr => vr.IsError)); }
    }

    public VerifierResultCollection Errors {
      get { 
        var query = Items.Where(vr => vr.IsError);
        return new VerifierResultCollection(query);
      }
    }

    public VerifierResultCollection Warnings {
      get {
        var query = Items.Where(vr => vr.IsWarning);
        return new VerifierResultCollection(query);
      }
    }

    public VerifierResultCollection FindAll(params VerifierResultCode[] verifierResultCodes) {
      // Matches a result whose code is any of the given codes; with no codes given, nothing
      // matches.
      var query = Items.Where(vr => verifierResultCodes.Contains(vr.ResultCode));
      return new VerifierResultCollection(query);
    }

    public VerifierResultCollection FindAll(Predicate<VerifierResult> predicate) {
      var query = Items.Where(vr => predicate(vr));
      return new VerifierResultCollection(query);
    }

    public VerifierResultCollection FindAll(Type applicableType, Type verifierType, String propertyName) {
      return FindAll(BuildPredicate(applicableType, verifierType, propertyName));
    }
    
    public VerifierResult Find(Predicate<VerifierResult> predicate) {
      return Items.FirstOrDefault(vr => predicate(vr));
    }

    public VerifierResult Find(Type applicableType, Type verifierType, String propertyName) {
      return Find(BuildPredicate(applicableType, verifierType, propertyName));
    }

    public VerifierResult Find(Verifier verifier) {
      return Items.FirstOrDefault(vr => vr.Verifier == verifier);
    }

    /// <summary>
    /// Null types act as wildcards: with both null every result matches, and with one null only the
    /// other type is checked. Types match by IsAssignableFrom, so subclasses of the given verifier
    /// type or applicable type match too.
    /// </summary>
    private Predicate<VerifierResult> BuildPredicate(Type applicableType, Type verifierType, String propertyName) {
      Predicate<VerifierResult> predicate;

      if (verifierType == null && applicableType == null) {
        predicate = pResult => true;
      } else if (verifierType == null) {
        predicate = pResult => (applicableType.IsAssignableFrom(pResult.Verifier.ApplicableType));
      } else if (applicableType == null) {
        predicate = pResult => (verifierType.IsAssignableFrom(pResult.Verifier.GetType()));
      } else {
        predicate = pResult => (verifierType.IsAssignableFrom(pResult.Verifier.GetType()) && applicableType.IsAssignableFrom(pResult.Verifier.ApplicableType));
      }

      // A property name further limits matches to PropertyValueVerifier results whose PropertyName
      // equals it exactly, case included; results from any other verifier kind then never match.
      if (!String.IsNullOrEmpty(propertyName)) {
        var basePred = predicate;
        predicate = pResult => {
          PropertyValueVerifier pvVerifier = pResult.Verifier as PropertyValueVerifier;
          return ((pvVerifier != null) && (pvVerifier.PropertyName.Equals(propertyName)) && basePred(pResult));
        };
      }

      return predicate;
    }



  }
}
