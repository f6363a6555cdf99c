using System;
using System.Security.Cryptography;
using System.Text;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.PlatformServices {
  /// <summary>
  /// Implements a provider using a FIPS 180 Cryptographic algorithm.
  /// </summary>
  public class SHA1HashProvider : IHashProvider {
    /// <summary>
    /// Calculate a FIPS 180 hash using the SHA-1 algorithm.
    /// </summary>
    /// <param name="stringToHash">The string to hash.</param>
    /// <param name="maxChars">The maximum characters.</param>
    /// <returns>the hashed string</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">Thrown if <paramref name="maxChars"/> is more than 28 characters.
    /// It is not possible to calculate a longer hash for the specified algorithm.</exception>
    public string CalcStringHash(string stringToHash, int maxChars) {
      return CalcStringHash(stringToHash, maxChars, AppEnv.Current.IsFipsCompliantDefault);
    }

    /// <summary>
    /// Calculate a FIPS 180 hash using the SHA-1 algorithm.
    /// </summary>
    /// <param name="stringToHash">The string to hash.</param>
    /// <param name="maxChars">The maximum characters.</param>
    /// <param name="fipsCompliant">Whether to use the FIPS Compliant implementation.</param>
    /// <returns>the hashed string</returns>
    /// <exception cref="System.ArgumentOutOfRangeException">Thrown if <paramref name="maxChars"/> is more than 28 characters.
    /// It is not possible to calculate a longer hash for the specified algorithm.</exception>
    public string CalcStringHash(string stringToHash, int maxChars, bool fipsCompliant) {
      // Encoding.Unicode is UTF-16LE, so the digest differs from one over UTF-8 bytes of the same
      // text; changing the encoding changes every stored hash.
      var arrayToHash = Encoding.Unicode.GetBytes(stringToHash); 
      byte[] arrayHashed;
      using (var sha1 = GetHashProvider(fipsCompliant)) {
        arrayHashed = sha1.ComputeHash(arrayToHash);
      }

      // SHA-1 gives 20 bytes, i.e. 28 Base64 characters ending in one '=', so Substring throws
      // above 28. maxChars 28 keeps the '=', which is then removed, leaving 27; each '/' or '+'
      // becomes two characters, so the result can be longer than maxChars.
      var result = CodingFns.EncodeBase64(arrayHashed)
        .Substring(0, maxChars)
        .Replace("=", "")
        .Replace("/","_d")
        .Replace("+","_p");
      return result;
    }

    private static HashAlgorithm GetHashProvider(bool fipsCompliant) {
      if (fipsCompliant) {
        // Both classes produce identical SHA-1 digests; the flag only picks the implementation.
        return new SHA1CryptoServiceProvider();
      }
      return new SHA1Managed();
    }
  }
}
