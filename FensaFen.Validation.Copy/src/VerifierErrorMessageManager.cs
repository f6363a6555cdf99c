namespace FensaFen.Validation
{
  using System;
  using System.Globalization;
  using System.Resources;
  using FensaFen.Core;

  /// <summary>
  /// Manages localization of standard internal verification
  /// error messages.
  /// </summary>
  public class VerifierErrorMessageManager {
    static ResourceManager _resourceMan;
    static ResourceManager _fallbackResourceMan;
    static CultureInfo _resourceCulture;

    internal VerifierErrorMessageManager() { }

    /// <summary>
    /// This advanced option allows you to control which
    /// resource manager is used for the internal verification 
    /// error resource manager.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute((System.ComponentModel.EditorBrowsableState.Advanced))]
    internal static ResourceManager ResourceManager {
      get {
        // The built-in manager is created lazily and also stored as the fallback. Until this
        // getter has run once, _fallbackResourceMan stays null.
        if (object.ReferenceEquals(_resourceMan, null)) {
          _fallbackResourceMan = new ResourceManager("FensaFen.Validation.VerifierErrorMessageResource", typeof(VerifierErrorMessageManager).Assembly);
          _resourceMan = _fallbackResourceMan;
        }
        return _resourceMan;
      }
      set {
        // Reading the getter first makes sure the fallback exists before a custom manager replaces
        // it, so GetString can always fall back to the built-in messages.
        var temp = ResourceManager;
        _resourceMan = value;
      }
    }
    /// <summary>
    /// This advanced option allows you to locale to be used by the 
    /// <see cref="VerifierErrorMessageManager"/>.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute((System.ComponentModel.EditorBrowsableState.Advanced))]
    public static CultureInfo Culture {
      // This is shared static state, so it changes the culture used by every message lookup in the
      // process. Null means the current UI culture.
      get { return _resourceCulture; }
      set { _resourceCulture = value; }
    }

    /// <summary>
    /// Allows you to retrieve a localized string based on
    /// a resource type and a message key.
    /// </summary>
    /// <param name="resourceType">Resource Type</param>
    /// <param name="msgKey">Message Key</param>
    internal static string GetString(Type resourceType, string msgKey) {
      string str = null;
      if (resourceType != null) {
        // A fresh ResourceManager is built on every call for the given type. When the type is null
        // or the key is missing, the lookup drops through to the library's own resources.
        var rm = new ResourceManager(resourceType);
        str = rm.GetString(msgKey, _resourceCulture);
      }
      if (str == null) {
        return GetString(msgKey);
      }
      else {
        return str;
      }
    }
    /// <summary>
    /// Allows you to retrieve a localized string based on
    /// a message key.
    /// </summary>
    /// <param name="msgKey">Message Key</param>
    /// <returns>The localized message.</returns>
    internal static string GetString(string msgKey) {
      try {
        var s = ResourceManager.GetString(msgKey, _resourceCulture);
        // When a custom manager returns null or empty for a key, the lookup is retried against the
        // built-in resources.
        if (string.IsNullOrEmpty(s) && ResourceManager != _fallbackResourceMan) {
          return _fallbackResourceMan.GetString(msgKey, _resourceCulture);
        }
        else {
          return s;
        }
      }
      catch {
        throw new FensaFenException($"Unable to locate verifer resource key: {msgKey}");
      }
    }

    /// <summary>
    /// Each property does a fresh lookup, so a change to Culture or ResourceManager takes effect on
    /// the next read.
    /// </summary>
    internal static string VerifierAnd => GetString("VerifierAnd");
    internal static string VerifierBetween => GetString("VerifierBetween");
    internal static string VerifierBetweenDate => GetString("VerifierBetweenDate");
    internal static string VerifierBetweenStringLength => GetString("VerifierBetweenStringLength");
    internal static string VerifierInList => GetString("VerifierInList");
    internal static string VerifierMaxDate => GetString("VerifierMaxDate");
    internal static string VerifierMaxDateExclusive => GetString("VerifierMaxDateExclusive");
    internal static string VerifierMaxStringLength => GetString("VerifierMaxStringLength");
    internal static string VerifierMaxValue => GetString("VerifierMaxValue");
    internal static string VerifierMaxValueExclusive => GetString("VerifierMaxValueExclusive");
    internal static string VerifierMinDate => GetString("VerifierMinDate");
    internal static string VerifierMinDateExclusive => GetString("VerifierMinDateExclusive");
    internal static string VerifierMinStringLength => GetString("VerifierMinStringLength");
    internal static string VerifierMinValue => GetString("VerifierMinValue");
    internal static string VerifierMinValueExclusive => GetString("VerifierMinValueExclusive");
    internal static string VerifierNotRequired => GetString("VerifierNotRequired");
    internal static string VerifierRequired => GetString("VerifierRequired");
    internal static string VerifierValid => GetString("VerifierValid");
    internal static string VerifierValidPattern => GetString("VerifierValidPattern");
  }
}
