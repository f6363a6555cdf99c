/*
 * Holds the process-wide license state: the current authorization code, its install date, the
 * product key and a status message. The state is loaded either from an encrypted value under a
 * LocalMachine registry key or from a FensaFenLicenseAttribute on an assembly. When a value is
 * found, both paths end in InitializeFromRegKeyValue, which decrypts it, splits it into an install
 * date and a product key, maps the key to an AuthorizationCode and calls CheckAuthorization to set
 * the message and apply the day limit. Callers test rights through IsAuthorized and its Warn and
 * Fail variants, which compare the flag bits of the current code with the right's code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FensaFen.Util {

  internal class AuthHelper {

    #region Instance

    /// <summary>
    /// Created lazily, with a check both before and inside the lock so that only the first callers
    /// pay for the lock and the registry read. The new instance starts from the registry, and a
    /// later LoadRuntimeLicense can switch it to an assembly license.
    /// </summary>
    public static AuthHelper Instance {
      get {
        if (msInstance != null) return msInstance;
        lock (msLockObject) {
          if (msInstance != null) return msInstance;
          msInstance = new AuthHelper();
          msInstance.InitializeFromRegistry();
        }
        return msInstance;
      }
    }

    public DateTime InstalledDate {
      get { return mInstalledDate; }
    }

    public AuthorizationCode AuthorizationCode {
      get { return mAuthorizationCode; }
    }

    public string ProductKey {
      get { return mProductKey; }
    }


    /// <summary>
    /// Read once from an embedded resource and cached in a static field shared by every caller.
    /// </summary>
    public List<string> RevokedProductKeys {
      get {
        if (msRevokedProductKeys == null) {
          msRevokedProductKeys = GetRevokedProductKeys(RevokedProductKeysFileName);
        }
        return msRevokedProductKeys;
      }
    }

    public string AuthorizationMessage {
      get { return mMessage; }
    }


    public AuthorizedFrom AuthorizedFrom {
      get { return mAuthorizedFrom; }
    }

    public Boolean IsExpress {
      get {
        // Tests a single flag bit, so it stays true when ExpressProduct is combined with other
        // flags in the code.
        return (AuthorizationCode & AuthorizationCode.ExpressProduct) > 0;
      }
    }

    public static bool IsLicenseLoaded {
      get {
        // An assembly license counts as loaded even when its code came out None, so a failed
        // assembly lookup still reports true.
        if (Instance.AuthorizationCode != AuthorizationCode.None) return true;
        if (Instance.AuthorizedFrom == AuthorizedFrom.Assembly) return true;
        return false;
      }
    }

    private DateTimeFormatInfo DateFormatter {
      // With ShortDatePattern replaced, the "d" format writes a date as eight digits, year then
      // month then day. This is the fixed-width prefix that InstallRegKey writes and
      // InitializeFromRegKeyValue reads back with Substring(0, 8).
      get { return new DateTimeFormatInfo { ShortDatePattern = "yyyyMMdd" }; }
    }
    #endregion Instance

    #region public static methods



    public static bool IsAuthorizedFor(AuthorizationRight pAuthorizationRight) {
      return Instance.IsAuthorized(pAuthorizationRight);
    }
    public static bool WarnIfNotAuthorizedFor(AuthorizationRight pAuthorizationRight){
      return Instance.WarnIfNotAuthorized(pAuthorizationRight);
    }
    public static void FailIfNotAuthorizedFor(AuthorizationRight pAuthorizationRight){
      Instance.FailIfNotAuthorized(pAuthorizationRight);
    }

    #endregion

    #region ctor
    private AuthHelper() { }
    #endregion

    #region Internal Methods

    /// <summary>
    /// Tries each probe assembly in order and stops at the first whose license attribute yields a
    /// code granting AuthorizationRight.Any. Load or decryption failures only move on to the next
    /// name. If none succeeds, the violation text is returned and the instance keeps whatever state
    /// the last attempt left.
    /// </summary>
    internal string LoadRuntimeLicense() {
      ICollection<string> probeAssemblyNames;
      probeAssemblyNames = FensaFenConfig.Instance.GetAllProbeAssemblyNames();
      string result = "*** License violation *** - Valid product key not found";
      foreach (var assemblyName in probeAssemblyNames) {
        try {
          var assembly = Assembly.Load(assemblyName);
          var licenseAttribute = ReflectionFns.GetAttribute<FensaFenLicenseAttribute>(assembly);
          if (licenseAttribute != null) {
            // Has no effect once an earlier assembly has already set a code other than None.
            InitializeFromAssembly(assembly);
            if (IsAuthorized(AuthorizationRight.Any)) {
              result = "FensaFen License: '" + AuthorizationCode.ToString() 
                  + "' on Assembly: '" + assembly.FullName + "'"
                  + Environment.NewLine + AuthorizationMessage;
              return result;
            }
          }
        } catch (Exception) {
          // continue
        }
      }
      return result;
    }

    /// <summary>
    /// Determines whether the given key is a key that has been revoked.
    /// </summary>
    /// <param name="pProductKey">The key to check.</param>
    /// <returns> Whether the given key has been revoked. </returns>
    public bool IsRevokedProductKey(string pProductKey) {
      return RevokedProductKeys.Contains(pProductKey);
    }
    /// <summary>
    /// Whether the current registered user is authorized for
    ///  this AuthorizationRight.
    /// </summary>
    public bool IsAuthorized(AuthorizationRight pAuthorizationRight) {
      // Authorized when the two codes share at least one flag bit, so a right whose code has
      // several bits is met by any one of them.
      return ((AuthorizationCode & pAuthorizationRight.AuthorizationCode) > 0);
    }

    /// <summary>
    /// Unlike FailIfNotAuthorized, this only returns false and does not throw.
    /// </summary>
    public bool WarnIfNotAuthorized(AuthorizationRight pAuthorizationRight) {
      if (IsAuthorized(pAuthorizationRight)) return true;
      GetLicenseErrMessage(pAuthorizationRight);
      return false;
    }
    public void FailIfNotAuthorized(AuthorizationRight pAuthorizationRight) {
      if (IsAuthorized(pAuthorizationRight)) return;
      throw new FensaFenLicenseException(GetLicenseErrMessage(pAuthorizationRight));
    }

    private string GetLicenseErrMessage(AuthorizationRight pAuthorizationRight) {
      return "*** License violation *** - '" + pAuthorizationRight.Description + "' not supported with the current license";
    }
    /// <summary>
    /// Installs or updates the LocalMachine Registry Key with the given product key.
    /// </summary>
    /// <param name="pProductKey">The customer's product key.</param>
    public void Install(string pProductKey) {

      // A key containing the Backdoor text is stored as BackdoorReplacementKey instead of as
      // typed.
      if (pProductKey.IndexOf(Backdoor) != -1) pProductKey = BackdoorReplacementKey;
      RegistryKey regKey = GetRegKey(true);

      // An existing key is updated in place; one is created only when neither registry path
      // exists.
      if (regKey != null) {
        UpdateExistingRegKey(regKey, pProductKey);
      } else {
        CreateAndInstallRegKey(pProductKey);
      }

      // Re-reads what was just written, so the in-memory code, date and message match the stored
      // value.
      InitializeFromRegistry();
    }

    private bool Is64BitOS() {
      // The presence of the Wow6432Node key is taken as the sign of a 64-bit OS, and it decides
      // whether the Wow6432Node path is tried first.
      return Registry.LocalMachine.OpenSubKey(RegistryWow6432NodeName) != null;
    }

    public void InitializeFromAssembly(Assembly pAssembly) {
      // Once an assembly has supplied a non-None code, later calls keep it. Otherwise the source
      // switches to Assembly before any check, so even a failure below leaves AuthorizedFrom set
      // to Assembly.
      if (mAuthorizedFrom == AuthorizedFrom.Assembly 
          && mAuthorizationCode != AuthorizationCode.None) return;
      mAuthorizedFrom = AuthorizedFrom.Assembly;
      FensaFenLicenseAttribute licenseAttribute
          = ReflectionFns.GetAttribute<FensaFenLicenseAttribute>(pAssembly);
      if (licenseAttribute == null) {
        SetNullRegistration();
        return;
      }
      // The attribute's key is decrypted with the Guid of the exported type named EntityRelations,
      // so the license opens only in an assembly that carries that type and Guid.
      Type masterType = GetTypeByName(pAssembly, "EntityRelations");
      if (masterType == null) {
        SetNullRegistration();
        return;
      }
      GuidAttribute guidAttribute = ReflectionFns.GetAttribute<GuidAttribute>(masterType);
      if (guidAttribute == null) {
        SetNullRegistration();
        return;
      }
      var keyValue = CryptoFns.SimpleDESDecrypt(licenseAttribute.LicenseKey, guidAttribute.Value);
      // The decrypted value has the same form as a stored registry value and goes through the same
      // second decryption and the same date and key parsing.
      InitializeFromRegKeyValue(keyValue);
    }

    public void InitializeFromRegistry() {
      RegistryKey regKey = GetRegKey(false);
      mAuthorizedFrom = AuthorizedFrom.Registry;
      if (regKey == null) {
        SetNullRegistration();
        return;
      }
      InitializeFromRegKey(regKey);
    }
    /// <summary>
    /// Removes the LocalMachine Registry Key.
    /// </summary>
    public void RemoveFromRegistry() {
      RemoveRegKey();
      SetNullRegistration();
    }

    /// <summary>
    /// Wraps the encrypted registry value in a second encryption keyed by pGuid.
    /// InitializeFromAssembly reverses this step using the EntityRelations Guid.
    /// </summary>
    public string BuildLicenseKey(string pGuid) {
      var keyValue = GetRegKeyValue();
      return CryptoFns.SimpleDESEncrypt(keyValue, pGuid);
    }

    public AuthorizationCode ConvertProductKeyToAuthorizationCode(string pProductKey) {
      // The checks run in order: the Backdoor text wins over the revoked list, and a revoked key
      // is rejected before any decoding.
      if (pProductKey.IndexOf(Backdoor) != -1) return AuthorizationCode.Enterprise;
      if (IsRevokedProductKey(pProductKey)) return AuthorizationCode.None;

      // decode key
      var keyArray = new Char[11];

      // Scatters the first eleven characters into the positions PermutationVector gives. A key
      // shorter than eleven characters throws here; InitializeFromRegKeyValue catches that and
      // leaves the code None.
      for (int i = 0; i <= 10; i++) {
        keyArray[PermutationVector[i]] = pProductKey[i];
      }
      var key = new string(keyArray);

      // Only the characters from position 4 onward of the reordered key are parsed. A non-numeric
      // tail throws FormatException, which is handled the same way as a short key.
      var intKey = int.Parse(key.Substring(4), CultureInfo.InvariantCulture) - 1234567;
      // Values that don't match a named AuthorizationCode member, including flag combinations with
      // no name of their own, become Error rather than an arbitrary code.
      if (Enum.GetName(typeof(AuthorizationCode), intKey) == null) {
        return AuthorizationCode.Error;
      }

      return (AuthorizationCode)intKey;
    }
    #endregion

    #region private methods
    private bool CheckAuthorization() {
      // Date-limited codes expire once more than DaysAuthorized days have passed since the install
      // date. With the 30-day limit, 10 days gives "20 day(s) left", 30 days gives 0 days left but
      // still passes, and 31 days clears the code to None.
      if ((AuthorizationCode & AuthorizationCode.DateRestriction) == AuthorizationCode.DateRestriction) {
        TimeSpan diff = DateTime.Today - InstalledDate;
        if (diff.Days > DaysAuthorized) {
          mMessage = "This product's registration has expired. Please contact your FensaFen representative "
               + Environment.NewLine + "to extend your registration or email sales@vendor.example.";
          mAuthorizationCode = AuthorizationCode.None;
          return false;
        } else {
          mMessage = 
            String.Format("You have {0} day(s) left before this product's registration expires.", DaysAuthorized - diff.Days);
          return true;
        }
      } else if (AuthorizationCode == AuthorizationCode.None) {
        mMessage = "This product is not registered or the key may no longer be valid. Please contact your FensaFen representative "
           + Environment.NewLine + "to obtain a new key or email sales@vendor.example.";
        return false;
      } else if (IsAuthorized(AuthorizationRight.Any)) {
        mMessage = String.Empty;
        return true;
      } else {
        mMessage = "This product is not properly registered. Please contact your FensaFen representative "
           + Environment.NewLine + "to get a valid registration or email sales@vendor.example.";
        return false;
      }
    }

    /// <summary>
    /// Matches the simple name only, case-sensitively, and returns the first match in
    /// GetExportedTypes order.
    /// </summary>
    private static Type GetTypeByName(Assembly pAssembly, string pTypeName) {
      var types = pAssembly.GetExportedTypes();
      foreach (var type in types) {
        if (type.Name.Equals(pTypeName)) return type;
      }
      return null;
    }

    /// <summary>
    /// Clears the key, code and date, then still calls CheckAuthorization so that
    /// AuthorizationMessage explains the unregistered state.
    /// </summary>
    private void SetNullRegistration() {
      mProductKey = String.Empty;
      mAuthorizationCode = AuthorizationCode.None;
      mInstalledDate = DateTime.MinValue;
      CheckAuthorization();
    }

    private RegistryKey GetRegKey(Boolean pWritable) {
      // On a 64-bit OS the Wow6432Node path is opened first and the plain path is only a fallback.
      // Null means neither path exists.
      if (Is64BitOS()) {
        // try Wow6432 first
        RegistryKey result = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64, pWritable);
        if (result != null) return result;
      }
      return Registry.LocalMachine.OpenSubKey(RegistrySubKeyName, pWritable);
    }

    private RegistryKey CreateRegKey() {
      if (Is64BitOS()) {
        // try Wow6432 first
        RegistryKey result = Registry.LocalMachine.CreateSubKey(RegistrySubKeyName64);
        if (result != null) return result;
      }
      {
        RegistryKey result = Registry.LocalMachine.CreateSubKey(RegistrySubKeyName);
        if (result != null) return result;
      }
      throw new FensaFenException("Unable to access registry to create authorization information");
    }

    private void RemoveRegKey() {
      // Deletes every copy found, so a key present under both paths is removed from both.
      if (Is64BitOS() && Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64, true) != null) {
        Registry.LocalMachine.DeleteSubKey(RegistrySubKeyName64);
      }
      if (Registry.LocalMachine.OpenSubKey(RegistrySubKeyName, true) != null) {
        Registry.LocalMachine.DeleteSubKey(RegistrySubKeyName);
      }
    }

    private string GetRegKeyValue() {
      var regKey = GetRegKey(false);
      // No registry key gives an empty string; an existing key without the Key value gives null.
      if (regKey == null)  return String.Empty;
      using (regKey) {
        return (string)regKey.GetValue(RegistryLeafKeyName);
      }
    }

    private void UpdateExistingRegKey(RegistryKey pRegKey, string pProductKey) {
      // The passed key is disposed when this method ends, whether or not it writes.
      using (pRegKey) {
        // skip registry if current product key is the same
        try {
          InitializeFromRegKey(pRegKey);
          // Reinstalling the same product key leaves the stored value, and so its install date,
          // untouched. Writing it again would restart a date-limited license's day count from
          // today.
          if (ProductKey == pProductKey) return;
        } catch {
          // continue
        }
        InstallRegKey(pRegKey, pProductKey);
      }
    }

    private void CreateAndInstallRegKey(string pProductKey) {
      RegistryKey regKey = CreateRegKey();
      using (regKey) {
        InstallRegKey(regKey, pProductKey);
      }
    }

    private void InitializeFromRegKey(RegistryKey pRegKey) {
      string encryptedKey = (string)pRegKey.GetValue(RegistryLeafKeyName);
      InitializeFromRegKeyValue(encryptedKey);
    }

    private void InstallRegKey(RegistryKey pRegKey, string pProductKey) {
      // The stored value is the encryption, keyed by EncryptKey, of the eight-digit install date
      // followed by the product key.
      string encryptedKey
          = CryptoFns.SimpleDESEncrypt(DateTime.Today.ToString("d", DateFormatter) + pProductKey, EncryptKey);
      pRegKey.SetValue(RegistryLeafKeyName, encryptedKey);
    }

    /// <summary>Initializes the registration information from an encrypted registry key value.</summary>
    /// <param name="pEncryptedKey">The encrypted key.</param>
    private void InitializeFromRegKeyValue(string pEncryptedKey) {
      // Set to None before decoding, so any failure in the try block leaves the instance
      // unlicensed. The date and key keep whatever was assigned before the failing step.
      mAuthorizationCode = AuthorizationCode.None;
      try {
        string key = CryptoFns.SimpleDESDecrypt(pEncryptedKey, EncryptKey);
        mInstalledDate = DateTime.ParseExact(key.Substring(0, 8), "d", DateFormatter);
        mProductKey = key.Substring(8);
        mAuthorizationCode = ConvertProductKeyToAuthorizationCode(mProductKey);
      } catch {
        // continue
      }
      // Runs even after a failure, so the message is set and the day limit is applied.
      CheckAuthorization();
    }

    /// <summary>
    /// Reads the text from a file and populates the ProductUtil list of revoked Product Codes.
    /// </summary>
    /// <param name="pEmbeddedFileName">Name of the embedded file containing the revoked product codes.</param>
    /// <returns>A List of revoked product codes.</returns>
    private List<string> GetRevokedProductKeys(string pEmbeddedFileName) {
      string embeddedString = ReflectionFns.GetEmbeddedFile(GetType().Assembly, pEmbeddedFileName);
      // Runs of two or more whitespace characters, such as a CR LF line break, become commas and
      // the result is trimmed. For example, "A  B" followed by a line break and "C" splits into A,
      // B and C, while single spaces stay inside entries.
      embeddedString = ReplaceWhitespaceWithDelimiter(embeddedString, Delimiter);
      return new List<string>(embeddedString.Split(Delimiter));
    }

    /// <summary>
    /// Replaces two or more consecutive whitespace chars with the given delimiter.
    /// </summary>
    /// <param name="pText">The text to replace 2 or more whitespace chars with.</param>
    /// <param name="pDelimiter">The delimiter to insert in place of the whitespace.</param>
    /// <returns>The text with the delimiter replacing 2 or more contiguous whitespace chars.</returns>
    private string ReplaceWhitespaceWithDelimiter(string pText, char pDelimiter) {
      Regex regEx = new Regex(@"\s{2,}");
      pText = regEx.Replace(pText, pDelimiter.ToString()).Trim();
      return pText;
    }
    #endregion

    #region Fields and constants
    /// <summary>
    /// Day limit that CheckAuthorization applies to codes carrying the DateRestriction flag.
    /// </summary>
    public const int DaysAuthorized = 30;
    public const int MaxExpressEntityTypes = 15;
    internal const string RegistrySubKeyName = @"SOFTWARE\FensaFen\Authorization";
    internal const string RegistrySubKeyName64 = @"SOFTWARE\Wow6432Node\FensaFen\Authorization";
    internal const string RegistryWow6432NodeName = @"SOFTWARE\Wow6432Node";
    internal const string RegistryLeafKeyName = @"Key";

    private const string EncryptKey = "<ENCRYPTION_KEY>";
    private const string Backdoor = "<BACKDOOR_KEY>";
    private const string BackdoorReplacementKey = "<REPLACEMENT_PRODUCT_KEY>";
    private const string RevokedProductKeysFileName = "RevokedProductKeys.txt";
    private const char Delimiter = ',';

    private static AuthHelper msInstance;
    private static List<string> msRevokedProductKeys;

    /// <summary>
    /// Raw character i moves to position PermutationVector[i], so changing any entry changes how
    /// every existing key decodes.
    /// </summary>
    public static readonly int[] PermutationVector = new[] { 5, 2, 3, 4, 10, 6, 9, 1, 7, 8, 0 };

    // ThreadSafe Singleton note:
    //    lockObject is a static object but a singleton is instance based so there could
    //    be more than one instance per app domain; however, since only one will ever
    //    be created they will all share the same lock object 
    private static object msLockObject = new object();

    /// <summary>
    /// Instance state written by the Initialize methods and SetNullRegistration. mMessage is set
    /// only by CheckAuthorization.
    /// </summary>
    private AuthorizedFrom mAuthorizedFrom;
    private AuthorizationCode mAuthorizationCode;
    private DateTime mInstalledDate;
    private string mProductKey;
    private string mMessage;
    #endregion

  }

}
