using FensaFen.Portable.Interfaces;

namespace FensaFen.Core {
  /// <summary>
  /// The platform forms of the AES functions: they use the platform's <see cref="IAesCryptoProvider"/>
  /// and its FIPS default.
  /// </summary>
  public static partial class CryptoFns {

    /// <summary>
    /// Encrypts the value with a key derived from the password; returns it base64 encoded.
    /// </summary>
    public static string AesEncrypt(string valueToEncrypt, string password) {
      return PlatformManager.Current.Resolve<IAesCryptoProvider>().AesEncrypt(valueToEncrypt, password);
    }

    /// <summary>
    /// Decrypts a base64 encoded value encrypted with <see cref="AesEncrypt(string, string)"/>.
    /// </summary>
    public static string AesDecrypt(string encryptedValue, string password) {
      return PlatformManager.Current.Resolve<IAesCryptoProvider>().AesDecrypt(encryptedValue, password);
    }
  }
}
