using System;
using System.Linq;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {

  public class ServerSettingsElement {

    public ServerSettingsElement() {
      AllowAnonymousLogin = true;
      SupportedClientApplicationType = ClientApplicationType.UseLicense;
      LoginManagerRequired = false;
      TestMode = false;
      UseAspNetSecurityServices = false;
      UserSessionTimeout = Default_UserSessionTimeout;
    }

    [XmlIgnore]
    [ConfigEditor(IsVisible = false)]
    public bool IsNullInstance {
      get {
        // Compares against a freshly constructed default, so this is true only when every compared
        // setting still holds its constructor value, including the key the getter fills in.
        return Equals(new ServerSettingsElement());
      }
    }

    /// <summary>
    /// Whether login credentials are required in order to use the application.
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    [System.ComponentModel.Description("Determines whether login credentials are required in order to use the application.")]
    [XmlAttribute("allowAnonymousLogin")]
    public Boolean AllowAnonymousLogin { get; set; }

    /// <summary>
    /// The type of client applications supported by a distributed BOS.
    /// </summary>
    [System.ComponentModel.DefaultValue(ClientApplicationType.UseLicense)]
    [System.ComponentModel.Description("The type of client applications supported by a distributed BOS.")]
    [XmlAttribute("supportedClientApplicationType")]
    public ClientApplicationType SupportedClientApplicationType {
      get {
        return _clientApplicationType;
      }
      set {
        _clientApplicationType = value;
        // Every assignment, including the one in the constructor, reruns the license constraints;
        // this does nothing until AuthHelper reports a license loaded.
        ConstrainSettingsBasedOnLicense();
      }
    }

    /// <summary>
    /// Whether a LoginManager is required for user authentication.
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Determines whether a LoginManager is required for user authentication.")]
    [XmlAttribute("loginManagerRequired")]
    public Boolean LoginManagerRequired { get; set; }

    /// <summary>
    /// The encryption key used to encrypt and decrypt the session bundle passed between a client and the server.
    /// The encryption key must be the same for all servers hosting the same client application.
    /// A default encryption key will be used if not supplied.  Distributed BOS only.
    /// </summary>
    [System.ComponentModel.Description("The encryption key used to encrypt and decrypt the session bundle passed between a client and the server. The encryption key must be the same for all servers hosting the same client application. A default encryption key will be used if not supplied.  Distributed BOS only.")]
    [XmlAttribute("sessionEncryptionKey")]
    [System.ComponentModel.DefaultValue("")]
    public String SessionEncryptionKey {
      get {
        // A null or empty key is replaced on first read by the machine id, so the getter never
        // returns null or empty, and serializing writes the filled-in value.
        if (String.IsNullOrEmpty(_sessionEncryptionKey))
          _sessionEncryptionKey = UniqueMachineId;
        return _sessionEncryptionKey;
      }
      set {
        _sessionEncryptionKey = value;
        // The constraint pass can append to this key through this same setter, which is why the
        // reentrancy guard exists.
        ConstrainSettingsBasedOnLicense();
      }
    }

    /// <summary>
    /// Whether the BOS is running in test mode.
    /// Distributed BOS only.
    /// </summary>
    [System.ComponentModel.Description("Whether the BOS is running in test mode. Distributed BOS only.")]
    [XmlAttribute("testMode")]
    [System.ComponentModel.DefaultValue(false)]
    public Boolean TestMode { get; set; }

    /// <summary>
    /// Whether to use ASP.NET application services.
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Whether to use ASP.NET application services.")]
    [XmlAttribute("useAspNetSecurityServices")]
    public Boolean UseAspNetSecurityServices { get; set; }

    /// <summary>
    /// Whether each user session keeps one database connection open for its lifetime.
    /// </summary>
    [System.ComponentModel.DefaultValue(false)]
    [System.ComponentModel.Description("Whether each user session keeps one database connection open for its lifetime.")]
    [XmlAttribute("usePersistentDbConnectionPerSession")]
    public Boolean UsePersistentDbConnectionPerSession { get; set; }

    /// <summary>
    /// The timeout, in minutes, after which inactive user sessions will be discarded.
    /// Reerved for future use.
    /// </summary>
    [XmlAttribute("userSessionTimeout")]
    [System.ComponentModel.Description("The timeout, in minutes, after which inactive user sessions will be discarded.  Reerved for future use.")]
    [System.ComponentModel.DefaultValue(30)]
    public Int32 UserSessionTimeout { get; set; }

    internal void ConstrainSettingsBasedOnLicense() {
      if (!AuthHelper.LicenseLoaded) return;
      if (_inConstrain) return; // prevent potential recursion when called from the sessionEncryptionKey or supportedClientApplicationType accessor
      // The flag is set for the duration of the block and reset on dispose, so nested setter calls
      // return at once instead of recursing.
      using (new BooleanUsingBlock(b => _inConstrain = b, true)) {
        ConstrainSettingsBasedOnLicenseCore();
      }
    }

    void ConstrainSettingsBasedOnLicenseCore() {
      // 1. If configSettings SupportedClientApplicationType property isn't set then assume that it should
      //    be set in accordance with the licensing information (i.e. if a license is available for a given target
      //    then the SupportedClientApplicationType should include that target)
      if (SupportedClientApplicationType == 0) {
        if (AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.SilverLight)) SupportedClientApplicationType |= ClientApplicationType.Silverlight;
        if (AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.WinClient)) SupportedClientApplicationType |= ClientApplicationType.WinClient;
        TraceFns.WriteLine("The configured SupportedClientApplicationType is " + SupportedClientApplicationType.ToString());
      }

      // 2. If the license doesn't allow one of the configured target environments then remove that target.
      if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Universal)) {
        var msg = "Could not find a valid license for a SupportedClientApplicationType of: {0}. \n ClientApplicationType reset to {1}.";
        // Only one branch runs, so when neither Silverlight nor WinClient is licensed the value
        // becomes WinClient even though that is also unlicensed.
        if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.SilverLight)) {
          if ((SupportedClientApplicationType & ClientApplicationType.Silverlight) > 0) {
            SupportedClientApplicationType = ClientApplicationType.WinClient;
            TraceFns.WriteLine(String.Format(msg, ClientApplicationType.Silverlight, ClientApplicationType.WinClient));
          }
        }
        else if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.WinClient)) {
          if ((SupportedClientApplicationType & ClientApplicationType.WinClient) > 0) {
            SupportedClientApplicationType = ClientApplicationType.Silverlight;
            TraceFns.WriteLine(String.Format(msg, ClientApplicationType.WinClient, ClientApplicationType.Silverlight));
          }
        }
      }

      // 3. If the session encryption key doesn't contain the required key fragment then add it.
      if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.LoadBalancing)) {
        var msg = "Could not find a valid license to enable session-agnostic load balancing.";
        TraceFns.WriteLine(msg);
        // The EndsWith check keeps repeated passes from appending the machine id more than once,
        // e.g. "abc" becomes "abc" + id only the first time.
        if (!SessionEncryptionKey.EndsWith(UniqueMachineId))
          SessionEncryptionKey += UniqueMachineId;
      }
    }
    
    private static string UniqueMachineId{
      get{
        return _lazyMachineId.Value;
      }
    }

    private static string GetUniqueMachineId() {
      return "NOT AVAILABLE";
    }
    /// <summary>
    /// Computed once per process and shared by all instances.
    /// </summary>
    private static readonly Lazy<String> _lazyMachineId = new Lazy<String>(()=>{return GetUniqueMachineId();});
    private ClientApplicationType _clientApplicationType;
    private String _sessionEncryptionKey;

    #region Equality and hashcode on constructed types

    /// <summary>
    /// Reads SessionEncryptionKey through its getter, so comparing can fill in an empty key on
    /// either instance.
    /// </summary>
    public override bool Equals(object obj) {
      var settings = obj as ServerSettingsElement;
      if (settings == null) return false;

      if (ReferenceEquals(this, obj)) return true;

      if (settings.SupportedClientApplicationType.Equals(SupportedClientApplicationType) &&
          settings.AllowAnonymousLogin.Equals(AllowAnonymousLogin) &&
            settings.LoginManagerRequired.Equals(LoginManagerRequired) &&
            settings.SessionEncryptionKey.Equals(SessionEncryptionKey) &&
            settings.TestMode.Equals(TestMode) &&
            settings.UseAspNetSecurityServices.Equals(UseAspNetSecurityServices) &&
            settings.UserSessionTimeout.Equals(UserSessionTimeout))
        return true;
      return false;
    }

    /// <summary>
    /// Uses the same fields as Equals, so equal instances hash alike; XOR makes swapped equal
    /// booleans cancel, which only weakens the distribution.
    /// </summary>
    public override int GetHashCode() {
      return SupportedClientApplicationType.GetHashCode() ^
          AllowAnonymousLogin.GetHashCode() ^
          LoginManagerRequired.GetHashCode() ^
          SessionEncryptionKey.GetHashCode() ^
          TestMode.GetHashCode() ^
          UseAspNetSecurityServices.GetHashCode() ^
          UserSessionTimeout.GetHashCode();
    }
    #endregion

    private bool _inConstrain;
    private const ClientApplicationType Default_ClientApplicationType = ClientApplicationType.UseLicense;
    private const Int32 Default_UserSessionTimeout = 30;
  }
}
