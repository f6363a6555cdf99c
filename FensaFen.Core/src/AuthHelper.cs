using System;
using System.Security.Cryptography;
using System.IO;
using System.ComponentModel.Composition;
using Microsoft.Win32;
using System.Reflection;
using FensaFen.Core.Reflection;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using Path = System.IO.Path;
using FileStream = System.IO.FileStream;
using MemoryStream = System.IO.MemoryStream;

namespace FensaFen.Core
{
  /// <summary>
  ///  Supports authorization
  /// </summary>
  internal class AuthHelper
  {
    private AuthHelper()
    {
      // The Error key is set before the registry is read, so ProductKeyInfo is never null even
      // when registry reading fails.
      SetErrorRegistration();
      Init();
    }

    /// <summary>
    /// Static ctor, called before other static or instance members run.
    /// </summary>
    static AuthHelper()
    {
      // Static field initializers such as __lock run before this body, so they exist before the
      // instance constructor runs.
      __instance = new AuthHelper();
    }

    /// <summary>
    /// Instance ctor initializes this singleton instance. Accessing
    /// <see cref="Instance"/> will first run the static ctor which then creates this instance.
    /// </summary>
    private void Init()
    {
      // Only want to initialize the entitlement from registry (if it exists).
      // We don't want the client apps to stomp on the the license key from the assembly.
      InitializeFromRegistry();
    }

    private static readonly AuthHelper __instance;
    
    ///<summary>
    /// One-and-only-one instance of this class.
    ///</summary>
    public static AuthHelper Instance
    {
      get { return __instance;  }
    }

    public const Int32 MaxExpressEntityTypes = 10;
    public const Int32 MaxProfessionalEntityTypes = 100;

    public void LoadLicense(Action<string, Exception> statusCallback)
    {
      // Not required to have a license when running in the AppEnv designer.
      if (AppEnv.Current.DesignTimeExecution) {
        // Never null here, because the constructor always assigns a key.
        if (!this.ProductKeyInfo.IsValid) {
          // Permit the entity model designers to run.
          this.ProductKeyInfo = new ProductKeyInfo(AuthorizationCode.X_SLDesign, DateTime.Today, 1);
        }
        return;
      }
      
      if (this.ProductKeyInfo  != null
        && this.ProductKeyInfo.IsValid)
      {
        // Already loaded from registry, see if we can refresh from helper assemblies.
        // NOTE: Only trying to refresh the IFD proxy and exe hosted dlls. 
        //       Not trying to refresh any 'normal' applications.
        //       This code won't purposely stomp on a good registry license, but in high-security environments it's possible
        //       that some helper assemblies throw security exceptions, but not on others.
        if (!LoadRuntimeLicense(false, statusCallback)) {
          statusCallback("Falling back and using License from Registry", null);
        }
      }
      else
      {
        // Temporarily establish the license we discovered in the assembly
        LoadRuntimeLicense(true, statusCallback);
      }

      // Set after either branch, even when no valid key was found, so this records that loading
      // ran, not that a license is valid.
      LicenseLoaded = true;
    }

    private static bool __licenseLoaded = false;
    /// <summary>
    /// Static and guarded by __lock so threads see a consistent value.
    /// </summary>
    public static bool LicenseLoaded {
      get { lock (__lock) { return __licenseLoaded; } }
      set { lock (__lock) { __licenseLoaded = value; } }
    }

    private static object __lock = new object();

    // Gotcha! TestNetQuotes.Test1_MethodAuth_Access_Denied get really confused when exceptions
    // thrown here are allowed to propagate through the test method invocation abstractions.
    // The exception gets lost. So, we wrap this stuff up... so the test can see exactly what's happening.
    [DebuggerNonUserCode]
    internal bool LoadRuntimeLicense(bool failIfBadLicense, Action<string, Exception> statusCallback)
    {
      bool licenseInitialized = false;
      bool licenseValid = false;
      string messageOut = String.Empty;

      // For AsyncApp and Silverlight, we need to explicitly load assemblies in order to ensure that
      // everything works properly. Custom generic types, such as custom tracking entities cannot
      // be created if there it does not know anything about the containing assembly.

      // Probe all model assemblies on a best-effort basis. If a license does not load, we fall back
      // to registry to ensure the demos still function correctly. Clients need to supply a configuration
      // file in order to ensure their license is loaded properly.

      // Get all assemblies designated in the config as model assemblies.
      // Do this each time to account for dynamic construction of IBConfig.
      var ibAssemblies = FensaFenConfig.Instance.GetAllProbeAssemblies();

      // To avoid reprocessing the same assembly if the configuration names the assembly more that once.
      var lastExceptionInfo = new Dictionary<string, string>();

      foreach (var assembly in ibAssemblies) {
        var fullName = assembly.FullName;
        try {
          licenseInitialized = InitializeFromAssembly(assembly, statusCallback);
          // licenseInitialized is overwritten on each probe that does not throw, so after the loop
          // it reflects the most recent such assembly, and the messages below are chosen from it.
          if (!licenseInitialized) continue;

          licenseValid = ProductKeyInfo.IsValid;
          if (licenseValid) {
            messageOut = String.Format("FensaFen License: '{0}', KeyDate: {1}, AllowedSessions: {2}. Found on Assembly: '{3}'",
              ProductKeyInfo.AuthorizationCode.ToString(),
              ProductKeyInfo.KeyDate.ToString("d"),
              ProductKeyInfo.UserCount,
              assembly.FullName);
            statusCallback(messageOut, null);
            break;
          }
          else {
            messageOut = "Invalid product key in:" + fullName + " Authorization: "
              + ProductKeyInfo.AuthorizationMessage + "\n";
            statusCallback(messageOut, null);
          }
        }
        catch (Exception exception) {
          messageOut = String.Format("Error while probing for '{0}': {1}", fullName, exception.Message);
          statusCallback(messageOut, null);
          // The configuration may name an assembly twice, and Add would throw on a duplicate key.
          if (!lastExceptionInfo.ContainsKey(fullName))
            lastExceptionInfo.Add(fullName, exception.Message); // log so we can report later, if not found elsewhere.
        }
      }

      if (! licenseValid) {
         if (licenseInitialized) {
          messageOut = "An error occurred while processing your product license. Check the messages in the debuglog preceding this error for more information, since " +
                       "this error can occur in some high-security configurations. " +
                       "If your product key is no longer valid or you cannot resolve the problem, please contact FensaFen.";
        }
        else {
          var configFile = FensaFenConfig.Instance.FileName;

          messageOut = "Cannot find a valid license key in any domain model assembly. \n";

          messageOut = messageOut + "\n\n -- Check the following: " +
                                    "\n 1) Make sure that your model assembly is available in the application package or bin/exe folder. " +
                                    "\n 2) Check that all referenced assemblies are available, including all necessary FensaFen assemblies. "+
                                    "\nCheck the debuglog for additional messages.";
        }

        // On Silverlight, Windows Store and phone applications, failure is always reported without
        // an exception, whatever the caller passed.
        if (AppEnv.Current.IsSilverlightApplication
          || AppEnv.Current.IsWindowsStoreApplication
          || AppEnv.Current.IsPhoneApplication) {
          failIfBadLicense = false;
        }

        if (failIfBadLicense) {
          statusCallback(messageOut, new FensaFenLicenseException(messageOut));
        }
        else { // Will fail later if AuthorizationCode.Error and try to do anything
          statusCallback(messageOut, null);
        }

      }

      return licenseValid;
    }

    public ProductKeyInfo ProductKeyInfo { get; private set; }
    public AuthorizedFrom AuthorizedFrom { get; private set; }

    public bool IsAuthorizedFor(AuthorizationRight authorizationRight)
    {
      return ProductKeyInfo.IsAuthorized(authorizationRight);
    }

    public bool WarnIfNotAuthorizedFor(AuthorizationRight authorizationRight)
    {
      if (IsAuthorizedFor(authorizationRight)) return true;
      var message = GetLicenseErrMessage(authorizationRight);
      TraceFns.WriteLine(message);
      return false;
    }

    public void ErrIfNotAuthorizedFor(AuthorizationRight authorizationRight)
    {
      if (IsAuthorizedFor(authorizationRight)) return;
      var message = GetLicenseErrMessage(authorizationRight);
      TraceFns.WriteLine(message);
      throw new FensaFenLicenseException(message);
    }

    public string GetLicenseErrMessage(AuthorizationRight authorizationRight)
    {
      var msg = String.Format(
        "*** License violation *** - '{0}' not supported with the current license: {1}",
          authorizationRight.Description,
          this.ProductKeyInfo.AuthorizationCode.ToString()
      );
      return msg;
    }

    private bool InitializeFromAssembly(Assembly assembly, Action<string, Exception> statusCallback)
    {
      // Once an assembly has supplied a valid key, later probes return true without decoding, so
      // that first assembly key stays in effect.
      if (this.AuthorizedFrom == AuthorizedFrom.Assembly
        && ProductKeyInfo.IsValid)
        return true;

      // Ok to call "Try".  False means no attribute.
      if (DecryptEntityModelLicence(assembly, statusCallback)) return true;

      // The new model license.
      if (DecryptModelMetadataLicense(assembly, statusCallback)) return true;

      return false;
    }

    private bool DecryptModelMetadataLicense(Assembly assembly, Action<string, Exception> statusCallback)
    {
      try {
        // find the ibmmx resource that contains the secret key
        string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".ibmmx"));

        if (resourceName == null) return false;

        using (var metadataStream = assembly.GetManifestResourceStream(resourceName)) {
          var doc = XDocument.Load(metadataStream);
          var ns = doc.Root.Name.Namespace;
          var de = doc.Descendants().ToList(); // Breakpoint here to start visualizing .ibmmx XML.
          var licenseElement = doc.Descendants().FirstOrDefault(d => d.Name.Equals(ns + "EncodedLicenseKey"));
          if (licenseElement != null) {
            var encodedLicense = licenseElement.Value;
            // The key is the simple assembly name with a trailing ".SL" in any case removed, so
            // "Model.SL" and "Model" decrypt with the same value.
            String assemblyNamePart = assembly.FullName.Split(new char[] {','})[0];
            if (assemblyNamePart.ToUpper().EndsWith(".SL")) {
              assemblyNamePart = assemblyNamePart.Remove(assemblyNamePart.Length - 3); // remove SL from assemblyNamePart if it exists in the end of the string
            }
            var key = CryptoFns.AesDecrypt(encodedLicense, assemblyNamePart);
            // This never throws, because a bad key becomes the Error key. True is returned here
            // even then, and callers must check IsValid.
            InitializeFromMaskedProductKey(key);
            this.AuthorizedFrom = AuthorizedFrom.Assembly;
            return true;
          }
        }
    
        return false;
      } catch {
        return false;
      }
    }

    private bool DecryptEntityModelLicence(Assembly assembly, Action<string, Exception > statusCallback)
    {
      var licenseAttr =
        assembly.GetModules().Select(m => m.GetAttribute<FensaFenLicenseAttribute>(true)).FirstOrDefault(a => a != null);
      if (licenseAttr == null) return false;

      // Guids come from every type named exactly "EntityRelations", in any namespace.
      var t1 = GetTypesByName(assembly, "EntityRelations");
      var guidsAttrQuery = from t2 in t1.SelectMany(t => t.GetAttributes<FensaFenGuidAttribute>(true).Select(attr => new { Type = t, Attribute = attr }))
                           where t2.Attribute != null select t2;
      var guidsAttrList = guidsAttrQuery.ToList();

      // Check each Guid until we get one that can correctly decrypt the key.
      // The decryption will fail if the xml or the license key was mangled.
      var guidsAttr = guidsAttrList.Select(gi => {
        // A version mismatch is reported through the callback, but the guid is still tried.
        if (!gi.Attribute.CheckTemplateVersion()) {
          var msg = String.Format(
            "An entity model in the '{0}' assembly was generated by a different " +
              "version of DevForce that is not compatible with the current version. " +
              "Please regenerate the entity model base classes by resaving the EDMX in Visual " +
              "Studio.\n   Model template version:   {1}\n   Current template version: {2}\n",
            assembly.FullName, gi.Attribute.TemplateVersion,FensaFenGuidAttribute.CurrentTemplateVersion);
          var ex = new FensaFenException(msg);
          statusCallback(msg, ex);
        }
        return gi.Attribute;
      });

      // Any stops at the first guid that decrypts the key. With no EntityRelations guids it
      // returns false.
      return guidsAttr.Any(ga => DecryptLicense(licenseAttr, ga));
    }

    private bool DecryptLicense(FensaFenLicenseAttribute licenseAttr, FensaFenGuidAttribute guidAttr)
    {
      try {
        var key = CryptoFns.AesDecrypt(licenseAttr.LicenseKey, guidAttr.Guid.ToString());
        InitializeFromMaskedProductKey(key);
        this.AuthorizedFrom = AuthorizedFrom.Assembly;
        return true;
      }
      catch {
        return false;
      }
    }

    /// <summary>
    /// This never throws. Input that is not a Guid string, or that fails to decode, leaves the
    /// Error key. The stored value is the product Guid XORed with RegistryMask, the same transform
    /// InstallRegKey applies.
    /// </summary>
    internal void InitializeFromMaskedProductKey(string maskedProductKey)
    {
      try
      {
        var key = new Guid(maskedProductKey);
        var realProductKey = ProductKeyInfo.XorGuid(key, RegistryMask);
        ProductKeyInfo = new ProductKeyInfo(realProductKey);
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("CryptoFns error: " + ex.Message);
        SetErrorRegistration();
      }
    }

    #region Load entitlement (right) from productkey

    /// <summary>
    /// Initialize the 'rights' based on a Standard 10-user Product Key provided
    /// by FensaFen.
    /// </summary>
    /// <param name="productKey">Standard key provided by FensaFen.</param>
    public void InitializeFromKey(String productKey)
    {
      // Unlike InitializeFromMaskedProductKey, this has no error fallback, so a non-Guid string
      // throws.
      this.ProductKeyInfo = new ProductKeyInfo(productKey);
    }

    private static IEnumerable<Type> GetTypesByName(Assembly assembly, string typeName)
    {
      return ReflectionFns.GetTypes(assembly).Where(t => t.Name.Equals(typeName));
    }

    #endregion

    #region Error handling

    /// <summary>
    /// ctor. An unregistered copy.
    /// </summary>
    private void SetErrorRegistration()
    {
      this.ProductKeyInfo = ProductKeyInfo.Error;
    }

    #endregion

    #region Registry management

    /// <summary>
    /// Install a product key into the registry so that the system
    /// will be licensed. Will determine if the OS is 64-bit 
    /// or 32-bit at runtime.
    /// </summary> 
    /// <param name="productKey">the product key provided by FensaFen.</param>
    public void Install(String productKey)
    {
      var regKey = GetRegKey(true);

      // try creating the registry key
      if (regKey == null)
        regKey = CreateRegKey();

      using (regKey)
      {
        // set the value
        InstallRegKey(regKey, productKey);
      }

      // Re-reading sets ProductKeyInfo from the stored value and sets AuthorizedFrom to Registry.
      InitializeFromRegistry();
    }

    /// <summary>
    /// Install a product key into the registry so that the system
    /// will be licensed. This is for system administrators in 
    /// special circumstances when the OS architecture is known
    /// and not to be switched.
    /// 
    /// Otherwise, use the regular free 'license' entitlement
    /// to get productKey value.
    /// </summary> 
    /// <param name="productKey">the product key provided by FensaFen.</param>
    /// <param name="bIs64BitOS">true when the OS is 64-bit</param>
    public void Install(String productKey, bool bIs64BitOS)
    {
      var regKey = GetRegKey(true, bIs64BitOS);
      // try creating the registry key
      if (regKey == null)
        regKey = CreateRegKey();

      using (regKey)
      {
        // set the value
        InstallRegKey(regKey, productKey);
      }

      InitializeFromRegistry();
    }

    /// <summary>
    /// Build an encrypted license key from the value in the registry
    /// using the supplied keyGuid.  This string value is intended
    /// to be stored in the App.Config for install on a customer site.
    /// </summary>
    /// <param name="encryptionKeyGuid"></param>
    /// <returns></returns>
    public string BuildLicenseKey(string encryptionKeyGuid)
    {
      // The stored value is encrypted still masked. This throws when no key is installed.
      var keyValue = GetRegKeyValue();
      if (String.IsNullOrEmpty(keyValue))
        throw new FensaFenLicenseException("A product license key was not found on this computer.");

      return CryptoFns.AesEncrypt(keyValue, encryptionKeyGuid);
    }

    #region Private Registry Manipulation
    
    /// <summary>
    /// This is where the key is used to establish entitlement.
    /// </summary>
    public void InitializeFromRegistry()
    {
      var maskedProductKey = this.GetMaskedProductKeyFromRegistry();
      // Set to Registry even when no key is found, in which case it accompanies the Error key.
      this.AuthorizedFrom = AuthorizedFrom.Registry;
      if (string.IsNullOrEmpty(maskedProductKey)) {
        this.SetErrorRegistration();
        return;
      }
      this.InitializeFromMaskedProductKey(maskedProductKey);
    }

    /// <summary>
    /// Retrieves the masked product key from the registry.
    /// </summary>
    /// <remarks>
    /// internal so unit-testable.
    /// 
    /// Two phase commit can be used to read the masked product key from 
    /// one of two subkeys - depending on OS.
    /// </remarks>
    /// <returns>A masked encrypted product key string</returns>
    internal string GetMaskedProductKeyFromRegistry()
    {
      try {
        // Any registry error, including a non-string value failing the cast, yields null.
        var regKey = GetRegKey(false);
        if (regKey == null)
          return null;
        var val = (string)regKey.GetValue(RegistryLeafKeyName);
        return val;
      }
      catch {
        return null;
      }
    }

    /// <summary>
    /// Delete registry key based on OS platform
    /// </summary>
    public void RemoveFromRegistry()
    {
      // DeleteSubKey throws if the key has subkeys, and in that case the in-memory key is left
      // unchanged.
      RemoveRegKey();
      SetErrorRegistration();
    }

    /// <summary>
    /// This method is useful for the system administrator when the OS
    /// will NOT be switched between 32-bit and 64-bit modes.
    /// 
    /// The registry key is known for this hardware.
    /// 
    /// Does not assume a 64-bit OS if the registry entry is not present.
    /// </summary>
    /// <param name="pWritable">true if writable</param>
    /// <param name="pIs64BitOS">true if known to be 64-bit</param>
    /// <returns>null if not found; otherwise the RegistryKey</returns>
    private RegistryKey GetRegKey(bool pWritable, bool pIs64BitOS)
    {
      RegistryKey rk;
      if (pIs64BitOS)
      {
        rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64, pWritable);
        if (rk != null)
          return rk;
      }
      rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName, pWritable);

      return rk;
    }

    /// <summary>
    /// This method probes for the existence of a 64-bit OS
    /// by attempting to detect that our registry entry exists.
    /// 
    /// 'Redmond' created this registry setup to make 32-bit
    /// applications run property on a 64-bit OS. 
    /// 
    /// This method assumes that the non-64-bit registry subkey was not
    /// duplicated on 64-bit OS.
    /// 
    /// Assumes the registry does not exist on *either* 32 or 64-bit this 'find the 'normal' one.
    /// </summary>
    /// <param name="pWritable">true if writable</param>
    /// <returns>null if not found; otherwise the RegistryKey</returns>
    private RegistryKey GetRegKey(bool pWritable)
    {
      RegistryKey rk;

      // Phase 1: see if binary version should use 64-bit entry
      if (Is64BitOS())
      {
        rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64, pWritable);
        if (rk != null)
          return rk;
      }

      // Phase 2: Otherwise see if binary version should use normal entry.
      rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName, pWritable);

      return rk;
    }

    /// <summary>
    /// Create a writable regkey in the right place and throw if fails.
    /// </summary>
    /// <returns></returns>
    private RegistryKey CreateRegKey()
    {
      RegistryKey rk;
      if (Is64BitOS())
      {
        // CreateSubKey also returns an existing key, opened writable.
        rk = Registry.LocalMachine.CreateSubKey(RegistrySubKeyName64);  // Returns new writable regkey
        if (rk != null)
          return rk;
      }
      rk = Registry.LocalMachine.CreateSubKey(RegistrySubKeyName);  // Returns new writable regkey
      if (rk != null)
        return rk;

      throw new FensaFenException("Unable to access registry to create authorization information");
    }

    /// <summary>
    /// Remove the subkey from all reasonable places if it's present
    /// </summary>
    private void RemoveRegKey()
    {
      RegistryKey rk;
      if (Is64BitOS())
      {
        rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64, true);
        if (rk != null)
          Registry.LocalMachine.DeleteSubKey(RegistrySubKeyName64); // will throw if has subTree
      }
      rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName, true);
      if (rk != null)
        Registry.LocalMachine.DeleteSubKey(RegistrySubKeyName); // will throw if has subTree
    }

    private string GetRegKeyValue()
    {
      var regKey = GetRegKey(false);  // the regkey or null
      if (regKey == null)
        return string.Empty;
      using (regKey)
      {
        var val = (string)regKey.GetValue(RegistryLeafKeyName);
        return val;
      }
    }

    private void InstallRegKey(RegistryKey regKey, string productKey)
    {
      // Throws FormatException for a non-Guid key before anything is written; the using block in
      // Install still disposes the handle.
      var key = new Guid(productKey);
      var maskedProductKey = ProductKeyInfo.XorGuid(key, RegistryMask);
      regKey.SetValue(RegistryLeafKeyName, maskedProductKey.ToString());
    }

    // Useful with Install() when using the license for the semi-private
    // purpose of running admin tasks.
    // Designed to be super broad-based
    public bool Is64BitOS()
    {
      // An existing authorization key decides first, so where only the plain key exists the result
      // is false even if Wow6432Node is present.
      var rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName64);
      if (rk != null)
        return true; // Definitely a 64-bit OS.
      rk = Registry.LocalMachine.OpenSubKey(RegistrySubKeyName);
      if (rk != null)
        return false;  // definitely a 32-bit OS.

      // what about a 64-bit OS where only normal registry entries are present?
      rk = Registry.LocalMachine.OpenSubKey(RegistryWow6432NodeName);
      if (rk != null)
        return true; // Definitely a 64-bit OS.

      return false; // Definitely a 32-bit OS.
    }

    #endregion

    #endregion

    #region Internal Consts

    /// <summary>
    /// XOR mask that changes between library versions.
    /// </summary>
    private static Guid RegistryMask = new Guid("{00000000-0000-0000-0000-000000000000}");
    /// <summary>
    /// Holds the single registry key, value for the authorization code.
    /// </summary>
    private const string RegistrySubKeyName = @"SOFTWARE\FensaFen2012\Authorization";
    /// <summary>
    /// Holds the single registry key, value for the authorization used for 64-bit OS.
    /// </summary>
    private const string RegistrySubKeyName64 = @"SOFTWARE\Wow6432Node\FensaFen2012\Authorization";
    /// <summary>
    /// When this key is available, this is a 64-bit OS.
    /// Whether the regular key is also available is unknown.
    /// </summary>
    private const string RegistryWow6432NodeName = @"SOFTWARE\Wow6432Node";
    /// <summary>
    /// <see cref="RegistrySubKeyName"/> and <see cref="RegistrySubKeyName64"/>
    /// are sub keys of this Windows registry key.
    /// </summary>
    private const string RegistryLeafKeyName = "Key";
    #endregion
  }


}
