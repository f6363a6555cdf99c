using System;
using System.Runtime.Serialization;
using System.Security.Principal;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  ///<summary>
  /// For internal use only; part of the internal request message DTO.
  ///</summary>
  [DataContract, KnownType(typeof(UserBase))]
  public class SessionBundle {
    /// <summary>
    /// Empty SessionBundle. Is similar with Guid.Empty.
    /// </summary>
    internal static SessionBundle NullSessionBundle {
      get {
        return __nullSessionBundle;
      }
    }

    /// <summary>
    /// Determines whether this instance contains Server's SessionBundle. Is similar with Guid.Empty.
    /// </summary>
    /// <value>
    /// 	<c>true</c> if this instance contains Server's SessionBundle; otherwise, <c>false</c>.
    /// </value>
    internal bool IsServerSessionBundle {
      get {
        // Any bundle whose SessionKey equals that of the default-constructed null bundle counts as
        // the server's bundle.
        return this.SessionKey == NullSessionBundle.SessionKey;
      }
    }

    [DataMember]
    public Guid SessionKey { get; set; }

    /// <summary>
    /// Gets or sets the authenticated principal.
    /// </summary>
    [DataMember]
    public IPrincipal Principal { get; set; }

    [DataMember]
    internal string EncryptedCredential { get; set; }

    public SessionBundle(){}
    /// <summary>
    /// Created with the default constructor, so its key is Guid.Empty unless someone assigns it.
    /// </summary>
    private static SessionBundle __nullSessionBundle = new SessionBundle();
  }
}
