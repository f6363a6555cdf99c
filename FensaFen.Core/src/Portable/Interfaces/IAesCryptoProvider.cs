namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// AES encryption on the current platform.
  /// </summary>
  public interface IAesCryptoProvider {
    /// <summary>
    /// Gives a key for the byte[] overloads from a password.
    /// </summary>
    byte[] AesGetHashKey(string password);
    string AesEncrypt(string valueToEncrypt, string password);
    string AesDecrypt(string encryptedValue, string password);
    string AesEncrypt(string valueToEncrypt, string password, bool fipsCompliant);
    /// <summary>
    /// The byte[] overloads take the key directly instead of a password.
    /// </summary>
    string AesEncrypt(string valueToEncrypt, byte[] key, bool fipsCompliant);
    string AesDecrypt(string encryptedValue, string password, bool fipsCompliant);
    string AesDecrypt(string encryptedValue, byte[] key, bool fipsCompliant);
  }
}
