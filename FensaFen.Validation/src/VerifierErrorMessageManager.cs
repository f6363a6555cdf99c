using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Resolves verifier error message templates from resources. When a replacement ResourceManager
  /// is installed, the built-in one stays available as a fallback.
  /// </summary>
  public class VerifierErrorMessageManager {

    internal VerifierErrorMessageManager() {}

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static System.Resources.ResourceManager ResourceManager {
      get {
        // The built-in resource manager is created lazily on first access.
        if (object.ReferenceEquals(_resourceMan, null)) {
          _fallbackResourceMan = new ResourceManager("FensaFen.Validation.VerifierErrorMessageResource", typeof(VerifierErrorMessageManager).Assembly);
          _resourceMan = _fallbackResourceMan;
        }
        return _resourceMan;
      }
      set {
        // Reading the getter first makes sure the built-in fallback manager exists before it is
        // replaced.
        var tmp = ResourceManager;
        _resourceMan = value;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public static System.Globalization.CultureInfo Culture {
      get {
        // A null culture makes ResourceManager use the current UI culture.
        return _resourceCulture;
      }
      set {
        _resourceCulture = value;
      }
    }

    internal static string GetString(Type resourceType, string msgKey) {
      string result = null;
      if (resourceType != null) {
        // A new ResourceManager is created on each call that passes a resourceType. A key not
        // found there falls through to the shared managers.
        var localRM = new ResourceManager(resourceType);
        result = localRM.GetString(msgKey, _resourceCulture);
      }
      if (result == null) {
        return GetString(msgKey);
      } else {
        return result;
      }
    }

    internal static string GetString(string msgKey) {
      try {
        var result = ResourceManager.GetString(msgKey, _resourceCulture);
        // An empty or missing result from a replacement manager is retried against the built-in
        // resources. When no replacement is installed, the result is returned as is, possibly
        // null.
        if (String.IsNullOrEmpty(result) && !ReferenceEquals(ResourceManager,_fallbackResourceMan)) {
          return _fallbackResourceMan.GetString(msgKey, _resourceCulture);
        }
        return result;
      }
      catch {
        throw new FensaFenException("Unable to locate verifer resource key: " + msgKey);
      }
    }

          
    /// <summary>
    ///   Looks up a localized string similar to {0} and {1}.
    /// </summary>
    internal static string VerifierAnd {
      // The text in each summary below is indicative only; the actual resource for the current
      // culture decides the text. The index used ({1} minimum, {2} maximum) matches the
      // SetParameters slots.
      get {
        return GetString("VerifierAnd");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be between {1} and {2}.
    /// </summary>
    internal static string VerifierBetween {
      get {
        return GetString("VerifierBetween");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be between {1:d} and {2:d}.
    /// </summary>
    internal static string VerifierBetweenDate {
      get {
        return GetString("VerifierBetweenDate");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a String or array type with a maximum length of &apos;{2}&apos;.
    /// </summary>
    internal static string VerifierBetweenStringLength {
      // The summary shows {2} as the maximum, in line with the between/max convention where {2}
      // holds the upper bound.
      get {
        return GetString("VerifierBetweenStringLength");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to The {0} field does not have one of the valid values..
    /// </summary>
    internal static string VerifierInList {
      get {
        return GetString("VerifierInList");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a date before or equal to {2:d}.
    /// </summary>
    internal static string VerifierMaxDate {
      get {
        return GetString("VerifierMaxDate");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a date before {2:d} exclusively.
    /// </summary>
    internal static string VerifierMaxDateExclusive {
      get {
        return GetString("VerifierMaxDateExclusive");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a String or array type with a maximum length of &apos;{1}&apos;.
    /// </summary>
    internal static string VerifierMaxStringLength {
      get {
        return GetString("VerifierMaxStringLength");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be less than or equal to {2}.
    /// </summary>
    internal static string VerifierMaxValue {
      get {
        return GetString("VerifierMaxValue");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be less than {2} exclusively.
    /// </summary>
    internal static string VerifierMaxValueExclusive {
      get {
        return GetString("VerifierMaxValueExclusive");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a date after or equal to {1:d}.
    /// </summary>
    internal static string VerifierMinDate {
      get {
        return GetString("VerifierMinDate");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be a date after {1:d} exclusively.
    /// </summary>
    internal static string VerifierMinDateExclusive {
      get {
        return GetString("VerifierMinDateExclusive");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to The field {0} must be a string or array type with a minimum length of &apos;{1}&apos;..
    /// </summary>
    internal static string VerifierMinStringLength {
      get {
        return GetString("VerifierMinStringLength");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be greater than or equal to {1}.
    /// </summary>
    internal static string VerifierMinValue {
      get {
        return GetString("VerifierMinValue");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to {0} must be greater than {1} exclusively.
    /// </summary>
    internal static string VerifierMinValueExclusive {
      get {
        return GetString("VerifierMinValueExclusive");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to The {0} field is not required..
    /// </summary>
    internal static string VerifierNotRequired {
      get {
        return GetString("VerifierNotRequired");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to The {0} field is required..
    /// </summary>
    internal static string VerifierRequired {
      get {
        return GetString("VerifierRequired");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to The {0} field is not a valid fully-qualified http, https, or ftp URL..
    /// </summary>
    internal static string VerifierValid {
      get {
        return GetString("VerifierValid");
      }
    }
          
    /// <summary>
    ///   Looks up a localized string similar to Invalid {0} format. Must be in the form of &quot;{1}&quot;.
    /// </summary>
    internal static string VerifierValidPattern {
      get {
        return GetString("VerifierValidPattern");
      }
    }
    
    private static System.Resources.ResourceManager _resourceMan;
    private static System.Resources.ResourceManager _fallbackResourceMan;
    private static System.Globalization.CultureInfo _resourceCulture; 
  }
}
