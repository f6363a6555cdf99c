/*
 * Holds the process-wide license state and decides which product key the application runs under.
 * LoadLicense either installs a fixed design-time key or calls LoadRuntimeLicense. That method
 * loads each probe assembly, finds its license attribute and tries to decrypt the key with the
 * Guids on the assembly's EntityRelations types; a successful decrypt replaces ProductKeyInfo and
 * sets AuthorizedFrom to Assembly. Outcomes go to the caller's status callback instead of being
 * thrown, and later feature checks all read the ProductKeyInfo left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {
  /// <summary>
  /// This is a static class that encapsulates the FensaFen software authorization logic.  Its
  /// role is to decrypt license keys exposed as attributes in the application and to report
  /// authorization errors back to the developers.  This class does no IO.
  /// </summary>
  internal class AuthHelper {
    public const bool IsFIPSCompliant = false;
    public const int MaxExpressEntityTypes = 10;
    public const int MaxProfessionalEntityTypes = 100;

    const string RegistrySubKeyName = @"SOFTWARE\FensaFen2010\Authorization";
    const string RegistrySubKeyName64 = @"SOFTWARE\Wow6432Node\FensaFen2010\Authorization";
    const string RegistryWow6432NodeName = @"SOFTWARE\Wow6432Node";

    const string RegistryLeafKeyName = "Key";

    /// <summary>
    /// Starts the instance on the shared error key, so ProductKeyInfo is not null and feature
    /// checks fail until a license loads.
    /// </summary>
    private AuthHelper() {
      SetErrorRegistration();
    }

    public static AuthHelper Instance {
      get {
        return __instance;
      }
    }

    /// <summary>
    /// In design-time execution the design key is installed and the method returns without setting
    /// LicenseLoaded. Otherwise, a key that was already valid turns a failed probe into a report
    /// only, while a missing or invalid key makes LoadRuntimeLicense hand a license exception to
    /// the callback.
    /// </summary>
    public void LoadLicense(Action<string, Exception> statusCallback) {
#pragma warning disable 162
      if (FensaFenConfig.DesignTimeExecution) {
        ProductKeyInfo = new ProductKeyInfo(AuthorizationCode.X_SLDesign, DateTime.Today, 1);
      }
      if (FensaFenConfig.DesignTimeExecution) {
        return;
      }
#pragma warning restore 162
      if (ProductKeyInfo != null && ProductKeyInfo.IsValid) {
        var devForceLic = LoadRuntimeLicense(false, statusCallback);
        if (!devForceLic) {
          statusCallback("Falling back and using License from Registry", null);
        }
      } else {
        LoadRuntimeLicense(true, statusCallback);
      }
      // Set even when no valid key was found, so it records that loading ran, not that it
      // succeeded.
      LicenseLoaded = true;
    }

    public static bool LicenseLoaded {
      get {
        // The static flag is read and written under __lock so every thread sees the latest value.
        lock (__lock) {
          return __licenseLoaded;
        }
      }
      set {
        lock (__lock) {
          __licenseLoaded = value;
        }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification="This is not an unexpected location.")]
    internal bool LoadRuntimeLicense(bool failIfBadLicense, Action<string, Exception> statusCallback) {
      var foundLicenceAttribute = false;
      var foundValidKey = false;
      string message = string.Empty;
      Exception exception = null;

      IList<string> assemblyNames = FensaFenConfig.Instance.GetAllProbeAssemblyNames();

      var codeExceptions = new Dictionary<string, string>();

      Assembly assembly;
      // Assemblies are tried in the order the configuration returns them; the loop stops at the
      // first valid key, and a load or probe exception is only reported before moving to the next
      // name.
      foreach (var assemblyName in assemblyNames) {
        try {
          assembly = Assembly.Load(assemblyName);
          foundLicenceAttribute = InitializeFromAssembly(assembly, statusCallback);
          if (foundLicenceAttribute) {
            foundValidKey = ProductKeyInfo.IsValid;
            if (foundValidKey) {
              message = string.Format("FensaFen License: '{0}', KeyDate: {1}, AllowedSessions: {2}. Found on Assembly: '{3}'",
                ((AuthorizationCode)ProductKeyInfo.AuthorizationCode).ToString(),
                ProductKeyInfo.KeyDate.ToShortDateString(),
                ProductKeyInfo.UserCount,
                assembly.FullName);
              statusCallback(message, null);
              break;
            }
            // An attribute that decrypts to an invalid key is reported with the key's own reason,
            // such as expiry, and probing continues.
            message = "Invalid product key in:" + assemblyName + " Authorization: " + ProductKeyInfo.AuthorizationMessage + "\n";
            statusCallback(message, null);
          }
        } catch ( Exception e) {
          message = String.Format("Error while probing for '{0}': {1}", assemblyName, e.Message);
          statusCallback(message, null);
          if (!codeExceptions.ContainsKey(assemblyName)) {
            codeExceptions.Add(assemblyName, e.Message);
          }
        }
      }

      if ( !foundValidKey ) {
        if (foundLicenceAttribute) {
          message = "An error occurred while processing your product license. Check the messages in the debuglog preceding this error for more information, since this error can occur in some high-security configurations. If your product key is no longer valid or you cannot resolve the problem, please contact FensaFen.";
        } else {
          // no assembly found.
          var domainModelConfigXmlPath = FensaFenConfig.Instance.FileName;
          message = "Cannot find a valid license key in any domain model assembly. \n";
          message +=
            "\n\n -- Check the following: \n 1) Make sure that your model assembly is included in the Xap package for the application. \n 2) Check that all referenced assemblies are in the Xap, including all necessary FensaFen assemblies.";
        }
        // On Silverlight a missing attribute is only reported, whatever failIfBadLicense says.
        if ( !foundLicenceAttribute && FensaFenConfig.IsSilverlight) {
          statusCallback(message, null);
          return false;
        }
        if (failIfBadLicense) {
          // The exception is passed to the callback, not thrown here, so whether it surfaces
          // depends on the callback.
          exception = new FensaFenLicenseException(message);
          statusCallback(message, exception);
        } else {
          statusCallback(message, null);
        }
      }
      return foundValidKey;
    }

    public ProductKeyInfo ProductKeyInfo { get; private set; }

    public AuthorizedFrom AuthorizedFrom { get; private set; }

    public bool IsAuthorizedFor(AuthorizationRight authorizationRight) {
      return ProductKeyInfo.IsAuthorized(authorizationRight);
    }

    /// <summary>
    /// Traces the violation and returns false, letting the caller carry on, where
    /// ErrIfNotAuthorizedFor would throw.
    /// </summary>
    public bool WarnIfNotAuthorizedFor(AuthorizationRight authorizationRight) {
      if (IsAuthorizedFor(authorizationRight)) return true;
      var msg = GetLicenseErrMessage(authorizationRight);
      TraceFns.WriteLine(msg);
      return false;
    }

    /// <summary>
    /// Throws FensaFenLicenseException when the current key lacks the right; the message is traced
    /// first.
    /// </summary>
    public void ErrIfNotAuthorizedFor(AuthorizationRight authorizationRight) {
      if (IsAuthorizedFor(authorizationRight)) return;
      var msg = GetLicenseErrMessage(authorizationRight);
      TraceFns.WriteLine(msg);
      throw new FensaFenLicenseException(msg);
    }

    public string GetLicenseErrMessage(AuthorizationRight authorizationRight) {
      // The code is cast to its enum so the message shows the enum's name instead of an integer.
      var msg = string.Format("*** License violation *** - '{0}' not supported with the current license: {1}",
        authorizationRight.Description,
        ((AuthorizationCode)ProductKeyInfo.AuthorizationCode).ToString());
      return msg;
    }

    bool InitializeFromAssembly(Assembly assembly, Action<string, Exception> statusCallback) {
      // Once a key has come from an assembly and is valid, later assemblies return true without
      // their attributes being read.
      if (AuthorizedFrom == AuthorizedFrom.Assembly && ProductKeyInfo.IsValid) return true;

      var licenseAttr = assembly.GetModules()
        .Select(m => m.GetAttribute<FensaFenLicenseAttribute>())
        .FirstOrDefault(a => a != null);
      if (licenseAttr == null) return false;

      // Only public types named exactly EntityRelations, compared case-sensitively, can supply a
      // decryption Guid.
      var typesByName = GetTypesByName(assembly, "EntityRelations");

      var guids = typesByName.Select(t => new {
          Type = t,
          Attribute = t.GetAttribute<FensaFenGuidAttribute>()
        })
        .Where(x => x.Attribute != null)
        .ToList();

      // Select is lazy, so the version check and its report run only for Guids that Any below
      // reaches; none after the first successful decrypt are checked. A mismatch is reported but
      // the attribute is still used.
      var guidAttrs = guids.Select(gi => {
        if (!gi.Attribute.CheckTemplateVersion()) {
          var errorMsg = string.Format("An entity model in the '{0}' assembly was generated by a different version of DevForce that is not compatible with the current version. Please regenerate the entity model base classes by resaving the EDMX in Visual Studio.\n   Model template version:   {1}\n   Current template version: {2}\n", gi.Type.Assembly.FullName, gi.Attribute.TemplateVersion, FensaFenGuidAttribute.CurrentTemplateVersion);
          var exception = new FensaFenException(errorMsg);
          statusCallback(errorMsg, exception);
        }
        return gi.Attribute;
      });

      return guidAttrs.Any(ga => DecryptLicense(licenseAttr, ga));
    }

    bool DecryptLicense(FensaFenLicenseAttribute licenseAttr, FensaFenGuidAttribute guidAttr) {
      string decryptedKey;
      bool valid;
      try {
        // The Guid's string form is the key material. True here only means nothing threw; whether
        // the resulting key is valid is judged later through ProductKeyInfo.IsValid.
        decryptedKey = CryptoFns.AesDecrypt(licenseAttr.LicenseKey, guidAttr.Guid.ToString(), AuthHelper.IsFIPSCompliant);
        InitializeFromMaskedProductKey(decryptedKey);
        AuthorizedFrom = AuthorizedFrom.Assembly;
        valid = true;
      } catch {
        valid = false;
      }
      return valid;
    }

    public void InitializeFromKey(string productKey) {
      ProductKeyInfo = new ProductKeyInfo(productKey);
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No specific exception is known to occur, possible invalidate WCF type")]
    private void InitializeFromMaskedProductKey(string maskedProductKey) {
      try {
        var maskedGuid = new Guid(maskedProductKey);
        var productKey = CryptoFns.XorGuid(maskedGuid, RegistryMask);
        ProductKeyInfo = new ProductKeyInfo(productKey);
      } catch (Exception ex) {
        TraceFns.WriteLine("CryptoFns error: " + ex.Message);
        SetErrorRegistration();
      }
    }

    #region Exceptional Fns

    static IEnumerable<Type> GetTypesByName(Assembly assembly, string typeName) {
      return assembly.GetExportedTypes().Where(t => t.Name.Equals(typeName));
    }

    #endregion

    private void SetErrorRegistration() {
      ProductKeyInfo = Core.ProductKeyInfo.Error;
    }

    /// <summary>
    /// An explicit static constructor makes the static fields initialize on first use of the type,
    /// not at an earlier point chosen by the runtime.
    /// </summary>
    static AuthHelper() { }

    private static object __lock = new Object();
    private static bool __licenseLoaded;
    private static Guid RegistryMask = new Guid("{FF469775-87C0-4ee4-BDB7-A2D67BC43098}");
    /// <summary>
    /// Static initializers run in text order, so __lock and RegistryMask are already set when this
    /// instance is built.
    /// </summary>
    static readonly AuthHelper __instance = new AuthHelper();
  }

}
