using System.Security.Cryptography;
using Xunit;

namespace FensaFen.Core.Tests {
  public class CryptoTests {
    [Fact]
    public void AesRoundTripThroughThePlatformProvider() {
      var encrypted = CryptoFns.AesEncrypt("a value to keep", "pass-word");
      Assert.NotEqual("a value to keep", encrypted);
      Assert.Equal("a value to keep", CryptoFns.AesDecrypt(encrypted, "pass-word"));
      // both AES paths derive the same key from the password.
      Assert.Equal("a value to keep", CryptoFns.AesDecrypt(encrypted, "pass-word", false));
      // A wrong password throws a CryptographicException or a subclass, rather than returning
      // other text.
      Assert.ThrowsAny<CryptographicException>(() => CryptoFns.AesDecrypt(encrypted, "other"));
    }
  }
}
