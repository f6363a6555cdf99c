using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FensaFen.Util {
  /// <summary>
  /// Simple symmetric encryption of short strings; the result is Base64 text.
  /// </summary>
  public static class CryptoFns {

    /// <summary>DES-encrypts a string with a key derived from the given password.</summary>
    public static string SimpleDESEncrypt(string pValue, string pKey) {
      using (var des = CreateDES(pKey))
      using (var ms = new MemoryStream()) {
        // The CryptoStream must be disposed before ms is read, so the final padded block is
        // written into it.
        using (var cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write)) {
          var bytes = Encoding.UTF8.GetBytes(pValue);
          cs.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(ms.ToArray());
      }
    }

    /// <summary>Reverses <see cref="SimpleDESEncrypt"/>.</summary>
    public static string SimpleDESDecrypt(string pEncryptedValue, string pKey) {
      var cipher = Convert.FromBase64String(pEncryptedValue);
      using (var des = CreateDES(pKey))
      using (var ms = new MemoryStream()) {
        // Disposing writes the last block and removes its padding; a wrong key usually throws
        // here.
        using (var cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write)) {
          cs.Write(cipher, 0, cipher.Length);
        }
        return Encoding.UTF8.GetString(ms.ToArray());
      }
    }

    private static DES CreateDES(string pKey) {
      var des = DES.Create();
      byte[] hash;
      // The 16-byte MD5 hash is split: bytes 0–7 become the key and bytes 8–15 the IV. A null key
      // hashes like an empty one.
      using (var md5 = MD5.Create()) hash = md5.ComputeHash(Encoding.UTF8.GetBytes(pKey ?? String.Empty));
      var key = new byte[8];
      var iv = new byte[8];
      Array.Copy(hash, 0, key, 0, 8);
      Array.Copy(hash, 8, iv, 0, 8);
      des.Key = key;
      des.IV = iv;
      return des;
    }
  }
}
