using System;

namespace FensaFen.Core {
  /// <summary>
  /// Class that describes the individual pieces or permissions available with DevForce.
  /// <remarks>
  /// 'Authorization' has a deeper meaning for security within DevForce. 'Authorized' refers to 
  /// which aspect of the DevForce framework are available for use, and which are not. There are two tiers of 
  /// authorization: the first determines which aspects of the DevForce 
  /// infrastructure the developer has mastery over. The 
  /// second describes the amount of the DevForce system that has been unlocked/wired up by the 
  /// developer. The latter level deals with specific domain model entity types, their properties/
  /// methods and other resources is referred to by DevForce as 'Rights'.
  /// <para>Order not specified.</para>
  /// <para>See also: <see cref="AuthorizationCode"/></para>
  /// </remarks>
  /// </summary>
  internal class AuthorizationRight {

    /// <summary>
    /// Private so that the static fields below are the only instances.
    /// </summary>
    private AuthorizationRight(String description, AuthorizationCode authCode) { 
      Description = description;
      AuthorizationCode = authCode;
    }

    /// <summary>
    /// Returns a Human readable Description for this instance.
    /// </summary>
    public String Description { get; private set; }

    /// <summary>
    /// The AuthorizationCode for this instance.
    /// </summary>
    public AuthorizationCode AuthorizationCode { get; private set; }

    /// <summary>
    /// Each right stores an aggregate mask, not a single edition. A valid code holds exactly one
    /// product bit, so a right is met when that bit falls inside the mask.
    /// </summary>
    public static AuthorizationRight Any = new AuthorizationRight("Any", AuthorizationCode.X_AnyProduct);
    public static AuthorizationRight WinClient = new AuthorizationRight("DevForce WinClient", AuthorizationCode.X_AnyWinClient);
    public static AuthorizationRight SilverLight = new AuthorizationRight("DevForce SilverLight", AuthorizationCode.X_AnySilverlight);
    public static AuthorizationRight Universal = new AuthorizationRight("DevForce Universal", AuthorizationCode.X_AnyUniversal);
    public static AuthorizationRight Enterprise = new AuthorizationRight("DevForce Enterprise", AuthorizationCode.X_AnyEnterprise);
    public static AuthorizationRight Professional = new AuthorizationRight("DevForce Professional", AuthorizationCode.X_AnyProfessional);

    /// <summary>
    /// Express maps to the single Express bit rather than an aggregate, unlike the other edition
    /// rights.
    /// </summary>
    public static AuthorizationRight Express = new AuthorizationRight("DevForce Express", AuthorizationCode.Express);
    public static AuthorizationRight DataCenterServer = new AuthorizationRight("DevForce Data Center Server", AuthorizationCode.DataCenterServer);
    /// <summary>
    /// Shares DataCenterServer's code, so the two rights differ only by description and cannot be
    /// told apart by code.
    /// </summary>
    public static AuthorizationRight LoadBalancing = new AuthorizationRight("Session agnostic load balancing", AuthorizationCode.DataCenterServer);

  }
 

}
