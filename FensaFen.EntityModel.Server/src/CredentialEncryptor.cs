/*
 * Converts a login credential to an encrypted string and back. Encrypt serializes the credential
 * with NetDataContractSerializer into memory, reads the bytes back as a string and AES-encrypts it
 * with the key. Decrypt reverses these steps and needs the same key.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Security.Principal;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.EntityModel.Security;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Helper for serializing and deserializing the encrypted credential for references which
  /// do not have access to share the credential.
  /// </summary>
  internal static class CredentialEncryptor {

    public static String Encrypt(ILoginCredential credential,
      String encryptionKey) {

      if (credential == null)
        return null;

      var formatter = new NetDataContractSerializer();
      using (var ms = new MemoryStream()) {        
        formatter.Serialize(ms, credential);
        // Rewinds the stream after serializing; without this, reading starts at the end and the
        // string comes back empty.
        ms.Position = 0;
        var serialized = StreamFns.ToString(ms);
        var result = CryptoFns.AesEncrypt(serialized, encryptionKey, true);
        return result;
      }
    }

    public static ILoginCredential Decrypt(String encryptedCredential,
      string encryptionKey) {

      if (String.IsNullOrEmpty(encryptedCredential))
        return null;

      var serializedCredential = CryptoFns.AesDecrypt(encryptedCredential, encryptionKey, true);
      using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(serializedCredential), false)) {
        NetDataContractSerializer formatter = new NetDataContractSerializer();
        // The as cast returns null rather than throwing when the decrypted payload is not an
        // ILoginCredential.
        return formatter.Deserialize(ms) as ILoginCredential;
      }
    }
  }
}
