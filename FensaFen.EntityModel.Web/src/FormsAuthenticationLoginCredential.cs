using System.Runtime.Serialization;
using System.Security.Principal;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A login credential representing forms authentication WCF security and ASP.NET membership components.
  /// </summary>
  [DataContract]
  public class FormsAuthenticationLoginCredential : LoginCredential {

    ///<summary>
    /// Constructor
    ///</summary>
    public FormsAuthenticationLoginCredential() : base(string.Empty, string.Empty, string.Empty) { }
    
    ///<summary>
    /// Constructor
    ///</summary>
    ///<param name="userName"></param>
    ///<param name="password"></param>
    ///<param name="domain"></param>
    ///<param name="isPersistent"></param>
    public FormsAuthenticationLoginCredential(string userName, string password, string domain, bool isPersistent)
      : base(userName, password, domain) {
      // SetCookieCore reads this to choose between a persistent forms cookie and a session cookie.
      // The parameterless constructor leaves it false.
      this.IsPersistent = isPersistent;
    }

    ///<summary>
    /// Whether or not this login credential will persist. Maps to ASP.NET FormsAuthentication.SetAuthCookie.
    ///</summary>
    [DataMember]
    public bool IsPersistent { get; set; }
  }
}
