/*
 * Pairs each licensed feature with a readable description and the AuthorizationCode that grants
 * it, and exposes the set as static instances of one internal class. The constructor is private,
 * so the static fields are the only instances, and callers read a right's AuthorizationCode to
 * decide whether a feature may be used. Several rights map to the same code, so one code can
 * unlock more than one feature.
 */
namespace FensaFen.Util {

  /// <summary>
  /// Describes a licensed product feature and the authorization code required to use it.
  /// </summary>
  internal class AuthorizationRight {

    /// <summary>
    /// Private so that rights can only be defined here as static fields; both values are stored
    /// exactly as given.
    /// </summary>
    private AuthorizationRight(string pDescription, AuthorizationCode pAuthCode) {
      mAuthCode = pAuthCode;
      mDescription = pDescription;
    }

    /// <summary>
    /// Gets the authorization code required for this right.
    /// </summary>
    public AuthorizationCode AuthorizationCode {
      get { return mAuthCode; }
    }

    /// <summary>
    /// Gets the description of this right.
    /// </summary>
    public string Description {
      get { return mDescription; }
    }

    /// <summary>
    /// Each field below is created once during static initialization; the description is display
    /// text only, and the code is what decides access.
    /// </summary>
    public static AuthorizationRight Any = new AuthorizationRight("Any", FensaFen.Util.AuthorizationCode.X_Any);
    /// <summary>
    /// Binding redirects are granted by the same code as third-party control suites, so holding
    /// X_ThirdPartyControls enables both.
    /// </summary>
    public static AuthorizationRight AssemblyBindingRedirect = new AuthorizationRight("Assembly Binding Redirect", FensaFen.Util.AuthorizationCode.X_ThirdPartyControls);
    public static AuthorizationRight Asynch = new AuthorizationRight("Asynchronous operations", FensaFen.Util.AuthorizationCode.X_Asynch);
    public static AuthorizationRight BOS = new AuthorizationRight("Business Object Server", FensaFen.Util.AuthorizationCode.X_BOS);
    public static AuthorizationRight IIS = new AuthorizationRight("IIS", FensaFen.Util.AuthorizationCode.X_IIS);
    /// <summary>
    /// Checkpointing, disconnected operations, server side events and user defined columns all
    /// share X_Disconnected.
    /// </summary>
    public static AuthorizationRight Checkpointing = new AuthorizationRight("Checkpointing", FensaFen.Util.AuthorizationCode.X_Disconnected);
    public static AuthorizationRight Disconnected = new AuthorizationRight("Disconnected operations", FensaFen.Util.AuthorizationCode.X_Disconnected);
    /// <summary>
    /// X_AllEnterprise grants the largest group here: DTC, dynamic types, RPC, server push,
    /// third-party databases and web services.
    /// </summary>
    public static AuthorizationRight DTC = new AuthorizationRight("Distributed Transaction Coordinator (DTC) and TransactionScope semantics", FensaFen.Util.AuthorizationCode.X_AllEnterprise);
    public static AuthorizationRight DynamicTypes = new AuthorizationRight("Dynamic types", FensaFen.Util.AuthorizationCode.X_AllEnterprise);
    public static AuthorizationRight RPC = new AuthorizationRight("Remote Procedure Calls (RPC) to the business object server", FensaFen.Util.AuthorizationCode.X_AllEnterprise);
    /// <summary>
    /// SQL Server Compact Edition and the verification engine are gated by X_Asynch, the same code
    /// as asynchronous operations.
    /// </summary>
    public static AuthorizationRight SSCE = new AuthorizationRight("SQL Server Compact Edition", FensaFen.Util.AuthorizationCode.X_Asynch);
    public static AuthorizationRight ServerPush = new AuthorizationRight("Server side push facility", FensaFen.Util.AuthorizationCode.X_AllEnterprise);
    public static AuthorizationRight ServerSideEvents = new AuthorizationRight("Server side events", FensaFen.Util.AuthorizationCode.X_Disconnected);
    public static AuthorizationRight StoredProcs = new AuthorizationRight("Stored procedures", FensaFen.Util.AuthorizationCode.X_StoredProcs);
    public static AuthorizationRight ThirdPartyControls = new AuthorizationRight("Control suites other than Microsoft's", FensaFen.Util.AuthorizationCode.X_ThirdPartyControls);
    public static AuthorizationRight ThirdPartyDatabases = new AuthorizationRight("Databases other than SQL Server", FensaFen.Util.AuthorizationCode.X_AllEnterprise);
    public static AuthorizationRight UserDefinedColumns = new AuthorizationRight("User Defined Columns", FensaFen.Util.AuthorizationCode.X_Disconnected);
    public static AuthorizationRight VerificationEngine = new AuthorizationRight("Verification Engine", FensaFen.Util.AuthorizationCode.X_Asynch);
    public static AuthorizationRight WebServices = new AuthorizationRight("Web Services", FensaFen.Util.AuthorizationCode.X_AllEnterprise);

    private AuthorizationCode mAuthCode;
    private string mDescription;
  }
}
