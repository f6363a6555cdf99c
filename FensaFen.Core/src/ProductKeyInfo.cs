using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FensaFen.Core.Reflection;

namespace FensaFen.Core
{
  /// <summary>
  /// Encapsulate the interpretation of a native product key.
  /// </summary>
  /// <remarks>
  /// Encapsulates the entitlement from an encrypted key.
  /// This is NOT the encrypted key.
  /// This class encapsulates the entitlement from a key, provides methods to check for 
  /// the 'rights' available to this authorization 
  /// </remarks>
  internal class ProductKeyInfo
  {
    public static ProductKeyInfo Error = new ProductKeyInfo(AuthorizationCode.Error, new DateTime(2000, 1, 1), 0);

    /// <summary>
    /// Create from an authorization code, key date and user count.
    /// </summary>
    /// <param name="authCode"></param>
    /// <param name="keyDate"></param>
    /// <param name="userCount"></param>
    public ProductKeyInfo(AuthorizationCode authCode, DateTime keyDate, Int32 userCount ) {
      AuthorizationCode = authCode;
      KeyDate = keyDate;
      UserCount = userCount;
      AuthorizationMessage = String.Empty;
      CheckAuthorization();
    }

    public ProductKeyInfo(string productKey) {
      InitializeFromString(productKey);
    }

    public ProductKeyInfo(Guid productKeyGuid) {
      InitializeFromGuid(productKeyGuid);
    }

    public const int MaxCount = 10000;
    #region Encapsulation and Initialization from a product key

    public void InitializeFromString(String productKey) {
      // Spaces and dashes are removed first, so grouped and ungrouped forms of the same key parse
      // alike. A string that is still not a Guid throws.
      String keyString = productKey.Replace(" ", "").Replace("-", "");

      InitializeFromGuid(new Guid(keyString));
    }

    public void InitializeFromGuid(Guid productKeyGuid) {
      // When decoding fails, FromGuid has already set the error message, and IsValid keeps its
      // default of false.
      if (!FromGuid(productKeyGuid)) return;
      CheckAuthorization();

      // The revoked check compares Guid.ToString(), which is lowercase with dashes, so list
      // entries must use that exact form to match.
      if (IsRevokedProductKey(productKeyGuid.ToString()))
        SetError(AuthErrorCode.Revoked, String.Empty);
    }

    /// <summary>
    /// Authorization codes from most to least restrictive are: SL_Design, Studio, SL_Server, SL_Client, Server, Client.
    /// </summary>
    public AuthorizationCode AuthorizationCode { get; private set; }
    /// <summary>
    /// Expiration Date is SL authorization codes are set to 10 years out by default.
    /// </summary>
    public DateTime KeyDate { get; private set; }
    public int UserCount { get; private set; }
    public bool IsValid { get; private set; }
    public string AuthorizationMessage { get; private set; }
    /// <summary>
    /// True if service is authorized for this right.
    /// </summary>
    /// <param name="authorizationRight">The right in question.</param>
    /// <returns>boolean</returns>
    public bool IsAuthorized(AuthorizationRight authorizationRight) 
    {
      // True only when the key is valid and it shares at least one bit with the right's code.
      return IsValid && ((int)AuthorizationCode & (int)authorizationRight.AuthorizationCode) > 0;
    }

    public bool IsDateRestricted
    {
      get {  return ((int)AuthorizationCode & (int)AuthorizationCode.RestrictDate) > 0; }
    }

    public bool IsExpress
    {
      get
      {
        return ((int)AuthorizationCode & (int)AuthorizationCode.Express) > 0;
      }
    }  

    #endregion

    public List<string> RevokedProductKeys 
    {
      // Loaded once into a static field and shared by every instance; the load is not
      // synchronized.
      get { return __revokedProductKeys ?? (__revokedProductKeys = GetRevokedProductKeys(RevokedProductKeysFileName)); }
    }

    private const string RevokedProductKeysFileName = "RevokedProductKeys.txt";
    private static List<string> __revokedProductKeys;
    
    public bool IsRevokedProductKey(string productKey) 
    {
      return RevokedProductKeys.Contains(productKey);
    }

    #region Internal encode/decode from a guid

    internal static readonly DateTime BaseDate = new DateTime(2008, 8, 8);

    /// <summary>
    /// Layout: seven payload bytes (two for days since BaseDate, the low three of the code, two for
    /// the user count) go into the even bits of the first 14 random bytes, and the last two bytes
    /// are ShortHash of those 14. For example, a KeyDate of 2008-08-18 stores 10 days.
    /// </summary>
    internal Guid ToGuid() {
      var guid1 = Guid.NewGuid();
      var bytes1 = guid1.ToByteArray();
      // ts.Days >= 0 beyond this point;
      var ts = KeyDate - BaseDate;
      // The day count is cast to Int16, so dates more than 32767 days after BaseDate wrap around.
      // Dates before BaseDate give a negative count, which FromGuid treats as expired.
      var expiryDaysBytes = BitConverter.GetBytes((Int16)ts.Days );
      // Only the low three bytes of the code are kept, and FromGuid rebuilds it with a zero high
      // byte, so bits above 0xFFFFFF do not round-trip.
      var authorizationCodeBytes = BitConverter.GetBytes((Int32)AuthorizationCode).Take(3);
      var userCountBytes = BitConverter.GetBytes((Int16)UserCount).Take(2);
      var injectValueBytes = expiryDaysBytes.Concat(authorizationCodeBytes).Concat(userCountBytes).ToArray(); //7 bytes total

      var bytes2 = InterleaveBits(bytes1, injectValueBytes);

      var checkBytes1 = bytes2.Take(14);
      var checkBytes2 = ShortHash(checkBytes1);
      var bytes3 = EnumerableFns.Concat(checkBytes1, checkBytes2).ToArray();
      var guid2 = new Guid(bytes3);
      return guid2;
    }

    private void CheckAuthorization() {
      IsValid = false;

      if (!AuthorizationCode.IsValid()) {
        SetError(AuthErrorCode.Invalid, String.Empty);
        return;
      }

      // Date encoded into PJO and earlier product Keys...
      if (IsDateRestricted) {
        // A key dated today or earlier counts as expired. A KeyDate of tomorrow leaves 1 day.
        var tdiff = KeyDate - DateTime.Today;
        if (tdiff.Days <= 0) {
          SetError(AuthErrorCode.Expired, String.Empty);
          return;
        }
        AuthorizationMessage = String.Format("You have {0} day(s) left before this product's registration expires.",
          tdiff.Days);
      }

      IsValid = true; // Horray! It's valid.
    }

    private void SetError(AuthErrorCode errorCode, string errorMessage) {
      string newMsg;
      if (errorCode == AuthErrorCode.Expired) {
        newMsg = "This product's registration has expired. " + Environment.NewLine + Environment.NewLine +
                 "You can purchase a full license at www.products.example " + Environment.NewLine +
                 "or by contacting sales@products.example.";
      }
      else if (errorCode == AuthErrorCode.Revoked) {
        newMsg = "The product key entered is no longer valid. " + Environment.NewLine + Environment.NewLine +
                 "If you believe this is in error, please " + Environment.NewLine +
                 "contact your FensaFen representative to obtain a new key or email sales@products.example.";
      }
      else {
        newMsg =
          "This product is not registered or the key may no longer be valid. " + Environment.NewLine + Environment.NewLine +
          "Please contact your FensaFen representative to obtain a new key or email sales@products.example.";
      }
      newMsg = newMsg + Environment.NewLine + Environment.NewLine + "Product: " + AuthorizationCode.ToString();
      AuthorizationMessage = newMsg + errorMessage;
      this.IsValid = false;
    }

    /// <summary>
    /// Create from an encrypted product key.
    /// </summary>
    /// <returns></returns>
    private bool FromGuid(Guid productKeyGuid) {
      byte[] bytes0 = productKeyGuid.ToByteArray();
      // Decode and load expiry date etc...
      var bytes1 = ExtractInterleavedBits(bytes0, 7, false);

      // The hash is checked before any field is read, so a key altered anywhere in its first 14
      // bytes fails here.
      var checkBytes2 = bytes0.Skip(14);
      var bytes2 = ShortHash(bytes0.Take(14));
      if (!(bytes2.SequenceEqual(checkBytes2))) {
        SetError(AuthErrorCode.Invalid, "Invalid Key - 0");
        return false;
      }

      // expiryDays2
      var expiryDays2 = BitConverter.ToInt16(bytes1, 0);
      if (expiryDays2 < 0) {
        // null out everything && set error message
        SetError(AuthErrorCode.Expired, string.Empty);
        return false;
      }

      KeyDate = BaseDate + new TimeSpan(expiryDays2, 0, 0, 0);
      // Bytes 2 to 4 of the payload, plus a zero high byte, form the Int32 code.
      var bytes4 = bytes1.Skip(2).Take(3).Concat(new byte[] {0}).ToArray();
      this.AuthorizationCode = (AuthorizationCode)BitConverter.ToInt32(bytes4, 0);
      if (!AuthorizationCode.IsValid()) {
        SetError(AuthErrorCode.Invalid, "Invalid key - 2");
        return false;
      }
      UserCount = BitConverter.ToInt16(bytes1, 5);
      if ( UserCount < 0 ) {
        SetError(AuthErrorCode.Invalid, "Invalid Key - 3");
        return false;
      }

      return true;
    }

    /// <summary>
    /// Return a code from the first 14 bytes of the seed
    /// </summary>
    public static byte[] ShortHash(IEnumerable<byte> bytes) {
      // XORs even-indexed bytes into the first result byte and odd-indexed bytes into the second.
      // For example, {1,2,3,4} gives {1^3, 2^4} = {2,6}. Any length is accepted, and an empty
      // input gives {0,0}.
      var hashBytes = new byte[2];
      EnumerableFns.ForEach(bytes, (b, i) => {
        hashBytes[i % 2] ^= b;
      });
      return hashBytes;
    }

    private List<string> GetRevokedProductKeys(string embeddedFileName) {
      var assembly = GetType().GetAssembly();
      var keys = ReflectionFns.GetEmbeddedFile(assembly, embeddedFileName);
      keys = ReplaceWhitespaceWithDelimiter(keys, RevokedKeysDelimiter);
      return new List<string>(keys.Split(RevokedKeysDelimiter));
    }

    private const char RevokedKeysDelimiter = ',';

    private string ReplaceWhitespaceWithDelimiter(string text, char delimiter) {
      // Only runs of two or more whitespace characters become the delimiter. "\r\n" splits lines,
      // but a lone "\n" or a single space does not.
      var regex = new Regex(@"\s{2,}");
      text = regex.Replace(text, delimiter.ToString()).Trim();

      return text;
    }

    #region Bit twiddling

    internal static Guid XorGuid(Guid source, Guid key) {
      var bytes1 = source.ToByteArray();
      var keyBytes = key.ToByteArray();

      // Both GUIDs give 16 bytes. XORing twice with the same key restores the source, which is how
      // registry masking is undone.
      var xorBytes = bytes1.Select((b, i) => (byte)(b ^ keyBytes[i])).ToArray();

      return new Guid(xorBytes);
    }

    internal static byte[] InterleaveBits(byte[] baseBytes, byte[] injectBytes) {
      var baseBits = new BitList(baseBytes);
      var injectBits = new BitList(injectBytes);

      // Inject bit i lands on base bit 2i, and the odd bits keep their random values. Seven bytes
      // give 56 bits on even positions 0 through 110, all within the first 14 bytes.
      EnumerableFns.ForEach(injectBits, (b, i) => { baseBits[i * 2] = b; });

      return baseBits.ToBytes();
    }

    internal static byte[] ExtractInterleavedBits(byte[] baseBytes, int numberOfBytes, bool useOddBits) {
      var numberOfBits = numberOfBytes * 8;
      var bytes2 = baseBytes.Take(numberOfBytes * 2);
      var bits1 = new BitList(bytes2);
      var useOddBits2 = useOddBits ? 1 : 0;
      // With useOddBits false this reads the even bits. For 7 bytes it reads 14 bytes, which is
      // 112 bits, keeps 56 of them and returns 7 bytes.
      var bits2 = bits1.Where((b, i) => (i % 2) == useOddBits2);
      var bits3 = new BitList(bits2);
      var bytes3 = bits3.ToBytes();
      return bytes3; // return first numberOfBytes
    }
    #endregion

    #endregion
  }
 
}
