using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FensaFen.Core {
  /// <summary>
  /// Helper functions for creating encryption keys based off of passwords for use with AES encryption.
  /// </summary>
  public static partial class CryptoFns {
    /// <summary>
    /// Derives a key from a string password which can be used a the key to <see cref="AesEncrypt"/> and <see cref="AesDecrypt"/>.
    /// </summary>
    /// <remarks>
    /// This method uses <see cref="Rfc2898DeriveBytes"/>, well hashing technique originally described by "RSA Laboratories RFC" to build the key.
    /// </remarks>
    /// <param name="password">The password string to base the key on.</param>
    /// <returns></returns>
    public static byte[] AesGetHashKey(string password) {
      //Create an RFC2898DeriveBytes that you can use to get a key derived from a password.
      UTF8Encoding vUtf8Encoding = new UTF8Encoding();
      string salt = "just a little salt";
      byte[] vSalt = vUtf8Encoding.GetBytes(salt);

      var vRfc = new Rfc2898DeriveBytes(password, vSalt);

      // Use the GetBytes method to retrieve an AES key.
      return vRfc.GetBytes(16);
    }

    /// <summary>
    /// Encrypts data passed in using the supplied password, optionally configuring the encryptor to use a FIPS validated algorithm
    /// </summary>
    /// <param name="valueToEncrypt">Data to encrypt</param>
    /// <param name="password">Password used to encrypt. <see cref="AesGetHashKey"/> for how the password is used.</param>
    /// <param name="fipsCompliant">If set, will only use FIPS compliant algorithms</param>
    /// <returns>Base64 encoded encrypted cipher from the text version of the password</returns>
    public static string AesEncrypt(string valueToEncrypt, string password, bool fipsCompliant) {
      byte[] vKey = AesGetHashKey(password);
      return AesEncrypt(valueToEncrypt, vKey, fipsCompliant);
    }

    /// <summary>
    /// Encrypt text
    /// </summary>
    /// <param name="valueToEncrypt">Data to encrypt</param>
    /// <param name="key">Key used to encrypt</param>
    /// <param name="fipsCompliant">Whether or not the encryptor is using an approved and valid CSP/CNG</param>
    /// <returns>Encrypted Data</returns>
    public static string AesEncrypt(string valueToEncrypt, byte[] key, bool fipsCompliant) {
      var vSymmetricAlgorith = GetEncryptor(fipsCompliant);
      vSymmetricAlgorith.Key = key;
      vSymmetricAlgorith.IV = key;

      using (MemoryStream vOutputMemoryStream = new MemoryStream()) {
        using (var vTransform = new CryptoStream(vOutputMemoryStream,
                                                 vSymmetricAlgorith.CreateEncryptor(),
                                                 CryptoStreamMode.Write)) {
          byte[] val = System.Text.Encoding.UTF8.GetBytes(valueToEncrypt);
          vTransform.Write(val, 0, val.Length);
          vTransform.FlushFinalBlock();
          vTransform.Close();
          return Convert.ToBase64String(vOutputMemoryStream.ToArray());
        }
      }
    }

    private static SymmetricAlgorithm GetEncryptor(bool fipsCompliant) {
      if (fipsCompliant) {
        // Built for the desktop here, where the FIPS-validated AES is the crypto service provider.
        return new AesCryptoServiceProvider();
      }
      return new AesManaged();
    }

    /// <summary>
    /// Decrypts data passed in using the supplied password, optionally configuring the encryptor to use a FIPS validated algorithm
    /// </summary>
    /// <param name="encryptedValue">Encrypted data to decrypt</param>
    /// <param name="password">Password used to encrypt. <see cref="AesGetHashKey"/> for how the password is used.</param>
    /// <param name="fipsCompliant">If set, will only use FIPS compliant algorithms</param>
    /// <returns>Plain text from the password</returns>
    public static string AesDecrypt(string encryptedValue, string password, bool fipsCompliant) {
      byte[] vKey = AesGetHashKey(password);
      return AesDecrypt(encryptedValue, vKey, fipsCompliant);
    }

    /// <summary>
    /// Decrypts the data using a  key generated from a password.
    /// </summary>
    /// <param name="encryptedValue">Encrypted data to decrypt</param>
    /// <param name="key">Key used to decrypt</param>
    /// <param name="fipsCompliant">Whether or not the decryptor is using an approved and valid CSP/CNG</param>
    /// <returns>Plain text Data</returns>
    public static string AesDecrypt(string encryptedValue, byte[] key, bool fipsCompliant) {
      var vSymmetricAlgorithm = GetEncryptor(fipsCompliant);
      byte[] cipherText = Convert.FromBase64String(encryptedValue);

      vSymmetricAlgorithm.Key = key;
      vSymmetricAlgorithm.IV = key;

      using (MemoryStream vInputMemoryStream = new MemoryStream()) {
        using (var vTransform = new CryptoStream(vInputMemoryStream,
                                                 vSymmetricAlgorithm.CreateDecryptor(),
                                                 CryptoStreamMode.Write)) {
          vTransform.Write(cipherText, 0, cipherText.Length);
          vTransform.Flush();
          vTransform.Close();
          byte[] fromEncrypt = vInputMemoryStream.ToArray();
          return Encoding.UTF8.GetString(fromEncrypt, 0, fromEncrypt.Length);
        }
      }
    }

    ///<summary>
    /// Exclusive ORs to guids together byte-by-byte
    ///</summary>
    ///<param name="source"></param>
    ///<param name="key"></param>
    ///<returns></returns>
    public static Guid XorGuid(Guid source, Guid key) {
      byte[] sourceBytes = source.ToByteArray();
      byte[] keyBytes = key.ToByteArray();
      byte[] returnBytes = sourceBytes.Select((b, i) => (byte)(b ^ keyBytes[i])).ToArray();
      return new Guid(returnBytes);
    }

    /// <summary>
    /// Represents a list of boolean values, where a true value is represented by a 1 bit in a byte array and a false value is represented by a 0 bit.
    /// </summary>
    public class BitList : List<bool> {
      /// <summary>
      /// Default constructor
      /// </summary>
      /// <param name="length"></param>
      public BitList(int length) : base(length) {
      }

      /// <summary>
      /// Construct a list of bits from bytes.
      /// </summary>
      /// <param name="bytes"></param>
      public BitList(IEnumerable<byte> bytes)
        : base(BytesToBits(bytes)) {
      }

      /// <summary>
      /// Construct a list of bits from a list of bools.
      /// </summary>
      /// <param name="bools"></param>
      public BitList(IEnumerable<bool> bools)
        : base(bools) {
      }

      /// <summary>
      /// Reconstructs a byte array from the list of bits. 
      /// </summary>
      /// <returns></returns>
      public byte[] ToBytes() {
        return BitsToBytes(this);
      }

      private static IEnumerable<bool> BytesToBits(IEnumerable<byte> bytes) {
        return bytes.SelectMany(b => ByteToBits(b));
      }

      private static byte[] BitsToBytes(IEnumerable<bool> bits) {
        var groupedBits = Group(bits, 8);
        return groupedBits.Select(bg => BitsToByte(bg)).ToArray();
      }

      private static byte BitsToByte(List<bool> bits) {
        byte b = ToByte(bits[0]);
        for (int i = 1; i < 8; i++) {
          b = (byte)((b << 1) + ToByte(bits[i]));
        }
        return b;
      }

      private static IEnumerable<List<T>> Group<T>(IEnumerable<T> items, int groupSize) {
        List<T> values = null;
        int i = 0;
        T item;
        var enumerator = items.GetEnumerator();
        try {
          while (enumerator.MoveNext()) {
            item = enumerator.Current;
            if ((i % groupSize) == 0) {
              if (values != null) {
                yield return values;
              }
              values = new List<T>(groupSize);
            }
            values.Add(item);
            i++;
          }
        }
        finally {
          if (enumerator != null) enumerator.Dispose();
        }
        if (values != null) {
          yield return values;
        }
      }

      private static byte ToByte(bool bit) {
        return bit ? (byte) 1 : (byte) 0;
      }

      private static IEnumerable<bool> ByteToBits(byte inputByte) {
        for (int p = 0; p < 8; p++) {
          yield return ((1 & (inputByte >> (7 - p))) > 0);
        }
      }
    }

    /// <summary>
    /// Intertwines one set of bytes to another.
    /// </summary>
    /// <remarks>
    /// The bits of the inject bytes replace the even-numbered bits of the base; the result has the size of the base.
    /// </remarks>
    /// <param name="baseBytes"></param>
    /// <param name="injectBytes"></param>
    /// <returns></returns>
    public static byte[] InterleaveBits(byte[] baseBytes, byte[] injectBytes) {
      BitList baseBits = new BitList(baseBytes);
      BitList injectBits = new BitList(injectBytes);

      injectBits.ForEach((b, i) => baseBits[i * 2] = b);
      
      return baseBits.ToBytes();
    }

    /// <summary>
    /// Extracts the bits that were interleaved via InterleaveBits.
    /// </summary>
    /// <param name="baseBytes"></param>
    /// <param name="numberOfBytes"></param>
    /// <param name="useOddBits">Returns the even bits if false, and return the odd bits if true.</param>
    /// <returns></returns>
    public static byte[] ExtractInterleavedBits(byte[] baseBytes, int numberOfBytes, bool useOddBits) {
      var numberOfBits = numberOfBytes * 2;
      var basebytesTaken = baseBytes.Take(numberOfBits);
      var baseBits = new BitList(basebytesTaken);
      var whichBit = useOddBits ? 1 : 0;
      var oddBits = baseBits.Where((b, i) => i % 2 == whichBit);
      var oddBitList = new BitList(oddBits);
      return oddBitList.ToBytes();
    }

    private static string ByteArrayToHexString(byte[] bytes) {
      StringBuilder builder = new StringBuilder();
      foreach (byte b in bytes) {
        builder.AppendFormat("{0:x}", b);
      }
      return builder.ToString();
    }
  }
}
