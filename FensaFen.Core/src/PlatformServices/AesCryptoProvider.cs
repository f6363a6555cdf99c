using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FensaFen.Core.Reflection;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.PlatformServices {
  /// <summary>
  /// Implements a provider using a Aes Cryptographic algorithm.
  /// </summary>
  public class AesCryptoProvider : IAesCryptoProvider {
    /// <summary>
    /// Gets a Aes Cryptographic hash key.
    /// </summary>
    /// <param name="password">The password</param>
    /// <returns>The derived key.</returns>
    /// <remarks>This method should only be used for testing.</remarks>
    public byte[] AesGetHashKey(string password) {
      // Same derivation the password overloads use, so its output can be passed straight to the
      // byte[] overloads.
      return AesGetHashKeyCore(password);
    }

    /// <summary>
    /// Encrypt a string using a Aes Cryptographic hash key based on a password
    /// </summary>
    /// <param name="valueToEncrypt">The value to encrypt.</param>
    /// <param name="password">The password.</param>
    /// <returns>an encrypted value base64 encoded</returns>
    public string AesEncrypt(string valueToEncrypt, string password) {
      // Passing the platform default as the flag means GetEncryptor's NotSupportedException cannot
      // occur through this overload.
      return AesEncrypt(valueToEncrypt, password, AppEnv.Current.IsFipsCompliantDefault);
    }

    /// <summary>
    /// Decrypt an encrypted string using a password
    /// </summary>
    /// <param name="encryptedValue">The encrypted and base64 encoded value.</param>
    /// <param name="password">The password.</param>
    /// <returns>The decrypted string</returns>
    public string AesDecrypt(string encryptedValue, string password) {
      var key = AesGetHashKeyCore(password);
      // Decryption only succeeds when the key is derived from the same password used to encrypt;
      // otherwise padding removal usually throws CryptographicException.
      return AesDecrypt(encryptedValue, key, AppEnv.Current.IsFipsCompliantDefault);
    }

    #region With Other Parameters

    /// <summary>
    /// Encrypt a string using a hash key derived from a password and AES Encryption.
    /// </summary>
    /// <param name="valueToEncrypt">The value to encrypt.</param>
    /// <param name="password">The password.</param>
    /// <param name="fipsCompliant">Whether to use the AesCryptoServiceProvider, if it is available.</param>
    /// <returns>an encrypted value base64 encoded</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="fipsCompliant"/> is <c>true</c> and
    /// <see cref="AppEnvironment.IsFipsCompliantDefault">AppEnvironment.IsFipsCompliantDefault</see> is <c>false</c>.</exception>
    public string AesEncrypt(string valueToEncrypt, string password, bool fipsCompliant) {
      // The key is derived again on every call, so each call pays the full PBKDF2 iteration cost.
      var key = AesGetHashKeyCore(password);
      return AesEncrypt(valueToEncrypt, key, fipsCompliant);
    }

    /// <summary>
    /// Encrypt a string using a Aes Cryptographic hash key.
    /// </summary>
    /// <param name="valueToEncrypt">The value to encrypt.</param>
    /// <param name="key">A Aes Cryptographic hash key..</param>
    /// <param name="fipsCompliant">Whether to use the AesCryptoServiceProvider, if it is available.</param>
    /// <returns>an encrypted value base64 encoded</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="fipsCompliant"/> is <c>true</c> and
    /// <see cref="AppEnvironment.IsFipsCompliantDefault">AppEnvironment.IsFipsCompliantDefault</see> is <c>false</c>.</exception>
    public string AesEncrypt(string valueToEncrypt, byte[] key, bool fipsCompliant) {
      // The key must be 16, 24 or 32 bytes or setting Key throws; the password overloads always
      // supply 16, i.e. AES-128.
      var encryptor = GetEncryptor(fipsCompliant);
      encryptor.Key = key;
      encryptor.IV = key;
      using (var msEncrypt = new MemoryStream()) {
        using (var csEncrypt =
          new CryptoStream(msEncrypt, encryptor.CreateEncryptor(), CryptoStreamMode.Write)) {
          // Convert the data to an array of bytes.
          var fromEncrypt = Encoding.UTF8.GetBytes(valueToEncrypt);

          // Write the byte array to the crypto stream and flush it.
          csEncrypt.Write(fromEncrypt, 0, fromEncrypt.Length);
          // FlushFinalBlock writes the padded last block. With PKCS7 a 5-byte input becomes one
          // 16-byte block, i.e. 24 Base64 characters; without this call the output is cut short.
          csEncrypt.FlushFinalBlock();

          // Closing also closes msEncrypt, but MemoryStream.ToArray still returns the data from a
          // closed stream.
          csEncrypt.Close();

          return Convert.ToBase64String(msEncrypt.ToArray());
        }
      }
    }

    /// <summary>
    /// Decrypt an encrypted string using a Aes Cryptographic hash key on a password
    /// </summary>
    /// <param name="encryptedValue">The encrypted and base64 encoded value.</param>
    /// <param name="password">The password.</param>
    /// <param name="fipsCompliant">Whether to use the AesCryptoServiceProvider, if it is available.</param>
    /// <returns>The decrypted string</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="fipsCompliant"/> is <c>true</c> and
    /// <see cref="AppEnvironment.IsFipsCompliantDefault">AppEnvironment.IsFipsCompliantDefault</see> is <c>false</c>.</exception>
    public string AesDecrypt(string encryptedValue, string password, bool fipsCompliant) {
      var key = AesGetHashKeyCore(password);
      return AesDecrypt(encryptedValue, key, fipsCompliant);
    }

    /// <summary>
    /// Decrypt an encrypted string using a Aes Cryptographic hash key.
    /// </summary>
    /// <param name="encryptedValue">The encrypted and base64 encoded value.</param>
    /// <param name="key">A Aes Cryptographic hash key.</param>
    /// <param name="fipsCompliant">Whether to use the AesCryptoServiceProvider, if it is available.</param>
    /// <returns>The decrypted string</returns>
    /// <exception cref="NotSupportedException">Thrown if <paramref name="fipsCompliant"/> is <c>true</c> and
    /// <see cref="AppEnvironment.IsFipsCompliantDefault">AppEnvironment.IsFipsCompliantDefault</see> is <c>false</c>.</exception>
    public string AesDecrypt(string encryptedValue, byte[] key, bool fipsCompliant) {
      // Runs before the Base64 parse, so an unsupported FIPS request throws NotSupportedException
      // first; malformed input then throws FormatException.
      var encryptor = GetEncryptor(fipsCompliant);

      // Get the byte array from the string.
      var fromDecrypt = Convert.FromBase64String(encryptedValue);

      encryptor.Key = key;
      encryptor.IV = key;

      using (var msDecrypt = new MemoryStream()) {
        using (var csDecrypt =
          new CryptoStream(msDecrypt, encryptor.CreateDecryptor(), CryptoStreamMode.Write)) {

          // Write the byte array to the crypto stream and flush it.
          csDecrypt.Write(fromDecrypt, 0, fromDecrypt.Length);
          // Flush does not finish the last block; the final plaintext bytes only reach msDecrypt
          // when the stream is closed below.
          csDecrypt.Flush();

          // Must come before ToArray: closing processes the last block and strips padding, and a
          // wrong key or altered data usually throws CryptographicException here.
          csDecrypt.Close();

          // Convert the array of bytes into a string.
          var toEncrypt = msDecrypt.ToArray();
          // ToArray still works after the stream has been closed.
          return Encoding.UTF8.GetString(toEncrypt, 0, toEncrypt.Length);
        }
      }
    }
    #endregion

    private static SymmetricAlgorithm GetEncryptor(bool fipsCompliant) {
      if (fipsCompliant) {
        // A FIPS request is honoured only where the platform reports FIPS by default; otherwise it
        // fails rather than falling back to AesManaged.
        if (!AppEnv.Current.IsFipsCompliantDefault)
          throw new NotSupportedException("FIPS compliant AES Encryption/Decryption is not available on this platform.");
        // Resolved by assembly-qualified name at run time, so the provider type is only loaded
        // when this branch runs.
        var typeName = "System.Security.Cryptography.AesCryptoServiceProvider, System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        var type = ReflectionFns.GetLatestType(typeName, true);
        return Activator.CreateInstance(type) as SymmetricAlgorithm;
      }
      // AesManaged defaults to CBC with PKCS7 padding, as the FIPS provider does, so output from
      // one can be decrypted by the other with the same key.
      return new AesManaged();
    }

    private static byte[] AesGetHashKeyCore(string password) {
      var encoder = new UTF8Encoding();
      // The salt is constant, so a given password always yields the same key; decryption depends
      // on that because no salt is stored with the ciphertext.
      var salt = "just a little salt";
      var saltBytes = encoder.GetBytes(salt);
      // PBKDF2 with HMAC-SHA1 and the default 1000 iterations.
      var pbkdf2 = new Rfc2898DeriveBytes(password, saltBytes);
      // 16 bytes selects AES-128; changing this count changes every derived key and leaves earlier
      // ciphertext undecryptable.
      return pbkdf2.GetBytes(16);
    }
  }
}
