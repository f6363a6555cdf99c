using System;
using System.Security.Principal;

namespace FensaFen.Persistence {
  /// <summary>
  /// Defines properties used to log in to a <see cref="PersistenceManager"/>
  /// </summary>
  /// <remarks>Note that the <see cref="Domain"/> is treated differently between a <see cref="PersistenceManager"/> and a <see cref="FensaFen.Persistence.Server.PersistenceServer"/>.  For example,
  /// on a <see cref="PersistenceManager"/> the domain is appended to an assembly so that multiple installations
  /// of an application's database and data service can reside on the same machine by having a different domain.
  /// On the server a Domain is used as a validation check for Login purposes.  For example, if two users reside on different domains,
  /// UserA may be in DomainA and Default, but NOT in DomainB so the user must log in using the DomainA credentials.</remarks>
  [Serializable]
  public class LoginCredential : ILoginCredential {
    /// <summary>
    /// Values are stored as given, with no checks. Any of them may be null.
    /// </summary>
    private string mUserName;
    /// <summary>
    /// The password is a plain string field and is included whenever the credential is serialized.
    /// </summary>
    private string mPassword;
    private string mDomain;

    #region Implementation of ILoginCredential

    /// <summary>
    /// A username to login.
    /// </summary>
    public string UserName {
      get {return mUserName;} 
      set {mUserName = value;}
    }

    /// <summary>
    /// A password to login
    /// </summary>
    public string Password {
      get {return mPassword;} 
      set {mPassword = value;}
    }

    /// <summary>
    /// A domain to login.
    /// </summary>
    public string Domain {
      // How Domain is used depends on the side. See the class remarks.
      get { return mDomain; } 
      set { mDomain = value; }
    }

    #endregion

    /// <summary>
    /// Constructor which takes username, password and domain.
    /// </summary>
    /// <param name="pUserName"></param>
    /// <param name="pPassword"></param>
    /// <param name="pDomain"></param>
    public LoginCredential(string pUserName, string pPassword, string pDomain) {
      mUserName = pUserName;
      mPassword = pPassword;
      mDomain = pDomain;
    }
  }
}
