using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.IO;
using System.Text;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Used to send session information (credentials, other client information) from one process to another.  Intended to
  /// be serialized between applications to establish a session for use by an EntityServer
  /// </summary>
  [DataContract]
  [KnownType(typeof(GenericIdentity))]
  [KnownType(typeof(UserBase))]
  [KnownType(typeof(GenericPrincipal))]
  [KnownType(typeof(WindowsPrincipal))]
  [KnownType(typeof(WindowsIdentity))]
  public partial class SessionBundle {
    #region Ctors
    /// <summary>
    /// Initializes a new instance of the SessionBundle class.
    /// </summary>
    /// <param name="credential">An implementation of ILoginCredential that will be encrypted and stored in the SessionBundle.</param>
    /// <param name="encryptionKey">The encryption password to use.</param>
    public SessionBundle(ILoginCredential credential, String encryptionKey) {
      SessionKey = Guid.NewGuid();
      Encrypt(credential, encryptionKey);
    }

    /// <summary>
    /// Initializes a new instance of the SessionBundle class.
    /// </summary>
    /// <param name="sessionKey">The session key identifying the session.</param>
    public SessionBundle(Guid sessionKey) {
      SessionKey = sessionKey;
    }

    private SessionBundle() {
      SessionKey = Guid.NewGuid();
    }
    #endregion

    // Used internally to identify requests from the server, i.e. operations initiated from the server on a PersistenceManager
    // connected back to itself.
    internal static SessionBundle NullSessionBundle {
      get { return __nullSessionBundle; }
    }

    internal bool IsServerSessionBundle {
      get { return SessionKey == NullSessionBundle.SessionKey; }
    }

    private static SessionBundle __nullSessionBundle = new SessionBundle();

    /// <summary>
    /// Gets or sets the SessionKey for identifying a session between entity server calls.
    /// </summary>
    [DataMember]
    public Guid SessionKey {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the IPrincipal for current user.
    /// </summary>
    [DataMember]
    public IPrincipal Principal {
      get;
      set;
    }

    [DataMember]
    internal String EncryptedCredential {
      get;
      set;
    }

    /// <summary>
    /// Encrypts the supplied ILoginCredential.
    /// </summary>
    /// <param name="credential">An implementation of ILoginCredential that will be encrypted and stored in the SessionBundle.</param>
    /// <param name="encryptionKey">The encryption password to use.</param>
    public void Encrypt(ILoginCredential credential, String encryptionKey) {
      if (credential == null) return;

      var serializer = new NetDataContractSerializer();

      using (var memStream = new MemoryStream()) {

        serializer.Serialize(memStream, credential);
        memStream.Position = 0;

        var data = StreamFns.ToString(memStream);

        EncryptedCredential = CryptoFns.AesEncrypt(data, encryptionKey, true);
      }
    }

    /// <summary>
    /// Decrypts the previously encrypted credentials stored in this SessionBundle.
    /// </summary>
    /// <param name="encryptionKey">The encryption password to use.</param>
    /// <returns>The decrypted credential.</returns>
    public ILoginCredential Decrypt(String encryptionKey) {
      var data = CryptoFns.AesDecrypt(EncryptedCredential, encryptionKey, true);

      using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(data), false)) {
        var deserializer = new NetDataContractSerializer();

        return deserializer.Deserialize(memStream) as ILoginCredential;
      }
    }
  }
}
