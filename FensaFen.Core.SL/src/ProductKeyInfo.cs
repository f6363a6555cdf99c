/*
 * Turns a product key, given as text or a Guid, into an authorization code, expiry date and user
 * count, and records whether the key is valid along with a message for the user. A key Guid is 16
 * bytes: ToGuid interleaves 7 info bytes (2 for days since BaseDate, 3 for the code, 2 for users)
 * with random Guid bits and appends a 2-byte ShortHash. FromGuid reverses this and checks the hash
 * first, CheckAuthorization then applies the code and date rules, and InitializeFromGuid ends with
 * the embedded revoked-key list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FensaFen.Core
{
  /// <summary>
  /// This class parses and validates a specified product key.
  /// </summary>
  internal class ProductKeyInfo
  {
    public const int MaxCount = 10000;

    private const string RevokedProductKeysFileName = "RevokedProductKeys.txt";
    private const char RevokedKeysDelimiter = ',';

    /// <summary>
    /// Placeholder that AuthHelper installs before any key loads; its code is Error and it allows 0
    /// users.
    /// </summary>
    public static ProductKeyInfo Error = new ProductKeyInfo(AuthorizationCode.Error, new DateTime(2000, 1, 1), 0);
    // ReSharper disable InconsistentNaming
    internal static readonly DateTime BaseDate = new DateTime(2008, 8, 8);

    private static List<string> __revokedProductKeys;

    /// <summary>
    /// Validity here comes only from the code and date rules; the revoked-key list is not consulted
    /// on this path.
    /// </summary>
    public ProductKeyInfo(AuthorizationCode authCode, DateTime keyDate, int userCount)
    {
      AuthorizationCode = authCode;
      KeyDate = keyDate;
      UserCount = userCount;
      AuthorizationMessage = string.Empty;
      CheckAuthorization();
    }

    /// <summary>
    /// Construct a ProductKeyInfo instance from a string.
    /// </summary>
    /// <param name="productKey">The product key to be parsed.</param>
    public ProductKeyInfo(string productKey)
    {
      InitializeFromString(productKey);
    }

    /// <summary>
    /// Construct a ProductKeyInfo instance from a Guid.
    /// </summary>
    /// <param name="productKeyGuid">The Guid to be parsed into a ProductKeyInfo instance.</param>
    public ProductKeyInfo(Guid productKeyGuid)
    {
      InitializeFromGuid(productKeyGuid);
    }

    public void InitializeFromString(string productKey)
    {
      // Syntax safe to no format it.
      var guidKey = productKey.Replace(" ", "").Replace("-", "");
      // Dashed or space-grouped key text reduces to the 32 hex digits the Guid constructor
      // accepts; any other text makes it throw FormatException.
      InitializeFromGuid(new Guid(guidKey));
    }

    public void InitializeFromGuid(Guid productKeyGuid)
    {
      var initOk = FromGuid(productKeyGuid);
      // A failed FromGuid has already recorded its error, so the date and revocation checks are
      // skipped.
      if (!initOk) return;
      CheckAuthorization();
      // The key is compared in Guid's default lowercase dashed form, so list entries must be
      // written that way.
      if (IsRevokedProductKey(productKeyGuid.ToString()))
      {
        SetError(AuthErrorCode.Revoked, string.Empty);
      }
    }

    public AuthorizationCode AuthorizationCode { get; private set; }
    public DateTime KeyDate { get; private set; }
    public int UserCount { get; private set; }
    public bool IsValid { get; private set; }
    public string AuthorizationMessage { get; private set; }

    // determines if a specified AuthorizationRight is included in the AuthorizationCode
    public bool IsAuthorized(AuthorizationRight authorizationRight)
    {
      // Rights are bit flags: a right is granted when the key's code shares any bit with the
      // right's code, and never while IsValid is false.
      return IsValid && ((int)AuthorizationCode & (int)authorizationRight.AuthorizationCode) > 0;
    }

    // Checks whether the attached AuthorizationCode includes the date restriction,
    // in which case the key expires at its KeyDate.
    public bool IsDateRestricted 
    {
      get { return ((int)AuthorizationCode & (int)AuthorizationCode.DateRestricted) > 0 ; }
    }

    public bool IsExpress
    {
      get { return ((int)AuthorizationCode & (int)AuthorizationCode.Express) > 0; }
    }
    
    public List<string> RevokedProductKeys {
      get
      {
        // Loaded once from the embedded file and cached in a static field that every instance
        // shares.
        if (__revokedProductKeys == null) {
          __revokedProductKeys = GetRevokedProductKeys(RevokedProductKeysFileName);
        }
        return __revokedProductKeys;
      }
    }
    
    public bool IsRevokedProductKey(string productKey)
    {
      return RevokedProductKeys.Contains(productKey);
    }

    internal Guid ToGuid()
    {
      var newGuid = Guid.NewGuid();
      var newGuidBytes = newGuid.ToByteArray();
      var daysSpan = this.KeyDate - BaseDate;
      // Days are kept as a 16-bit signed value; a KeyDate of 2009-08-08, for example, stores 365.
      var dayBytes = BitConverter.GetBytes((short)daysSpan.Days);
      // Only three bytes of the code are kept, matching the three bytes FromGuid reads back and
      // pads with a zero.
      var authBytes = BitConverter.GetBytes((int)this.AuthorizationCode).Take(3);
      var userBytes = BitConverter.GetBytes((short)this.UserCount).Take(2);
      var infoBytes = dayBytes.Concat(authBytes).Concat(userBytes).ToArray();

      // interleaving bits so that we use the entropy that is in the guid's random bits to obscure the license information
      var interleavedBytes = newGuidBytes.InterleaveBits(infoBytes).Take(14);

      // This last 2 bytes could have been random but we instead add a 2 byte hash to be able to check the guid.
      var hashBytes = ShortHash(interleavedBytes);

      var finalBytes = interleavedBytes.Concat(hashBytes).ToArray();
      // 14 interleaved bytes plus 2 hash bytes give the 16 bytes the Guid constructor requires.
      var finalGuid = new Guid(finalBytes);

      return finalGuid;
    }

    private void CheckAuthorization()
    {
      IsValid = false;
      if ( !AuthorizationCode.IsValid() ) {
        SetError(AuthErrorCode.Invalid, string.Empty); return;
      }

      // Only date-restricted codes expire: a KeyDate one day after today gives diff.Days 1 and
      // stays valid with a warning, while a KeyDate of today gives 0 and is expired.
      if  (IsDateRestricted ) {
        var diff = KeyDate - DateTime.Today;
        if (diff.Days <= 0 ) {
          SetError(AuthErrorCode.Expired, string.Empty); return;
        } else {
          AuthorizationMessage = string.Format("You have {0} day(s) left before this product's registration expires.", diff.Days);
        }
      }

      IsValid = true;
    }

    /// <summary>
    /// Chooses the user message by error code, appends the product code and the caller's detail,
    /// such as "Invalid Key - 3", and leaves the key invalid.
    /// </summary>
    private void SetError(AuthErrorCode errorCode, string errorMessage) {
      string msg;
      if (errorCode == AuthErrorCode.Expired) {
        msg = "This product's registration has expired. " + Environment.NewLine + Environment.NewLine +
          "You can purchase a full license at www.vendor.example " + Environment.NewLine +
          "or by contacting sales@vendor.example.";
      } else if (errorCode == AuthErrorCode.Revoked) {
        msg = "The product key entered is no longer valid. " + Environment.NewLine + Environment.NewLine +
          "If you believe this is in error, please " + Environment.NewLine +
          "contact your FensaFen representative to obtain a new key or email sales@vendor.example.";
      } else {
        msg = "This product is not registered or the key may no longer be valid. " + Environment.NewLine + Environment.NewLine +
          "Please contact your FensaFen representative to obtain a new key or email sales@vendor.example.";
      }
      msg += Environment.NewLine + Environment.NewLine + "Product: " + AuthorizationCode.ToString();
      AuthorizationMessage = msg + errorMessage;
      IsValid = false;
    }

    private bool FromGuid(Guid productKeyGuid)
    {
      var productKeyBytes = productKeyGuid.ToByteArray();
      var infoBytes = CryptoFns.ExtractInterleavedBits(productKeyBytes, 7, false);

      // check the guid hash
      var hashBytes = productKeyBytes.Skip(14);
      // The hash over the first 14 bytes must equal the last two, so a single changed byte makes
      // the key fail before any field is read.
      var recheckBytes = ShortHash(productKeyBytes.Take(14));
      
      if ( !recheckBytes.SequenceEqual(hashBytes) ) {
        SetError(AuthErrorCode.Invalid, "Invalid Key - 0");
        return false;
      }
      var dayOffset = BitConverter.ToInt16(infoBytes, 0);
      // A negative offset would put the date before BaseDate, so it counts as expired.
      if ( dayOffset < 0 ) {
        SetError(AuthErrorCode.Expired, string.Empty);
        return false;
      }

      KeyDate = BaseDate + new TimeSpan(dayOffset, 0, 0, 0);
      // The three stored code bytes get a zero fourth byte so ToInt32 can read them; fields set
      // before a failing check stay on the instance.
      var authCodeBytes = infoBytes.Skip(2).Take(3).Concat(new byte[] { 0 }).ToArray();
      AuthorizationCode = (AuthorizationCode)(BitConverter.ToInt32(authCodeBytes,0));
      if ( !AuthorizationCode.IsValid() ) {
        SetError(AuthErrorCode.Invalid, "Invalid key - 2");
        return false;
      }
      // Bytes 5 and 6 hold the user count; 0xFF 0xFF reads as -1 and is rejected.
      UserCount = BitConverter.ToInt16(infoBytes, 5);
      if (UserCount < 0) {
        SetError(AuthErrorCode.Invalid, "Invalid Key - 3");
        return false;
      }
      return true;

    }

    /// <summary>
    /// XORs the even-indexed bytes into the first output byte and the odd-indexed bytes into the
    /// second, so {0x01, 0x02, 0x03} gives {0x02, 0x02}, and empty input gives two zero bytes.
    /// </summary>
    public static byte[] ShortHash(IEnumerable<byte> bytes) {
      var hashBytes = new byte[] { 0x00, 0x00 };
      bytes.ForEach((b, i) => hashBytes[i % 2] ^= b);
      return hashBytes;
    }

    private List<string> GetRevokedProductKeys(string embeddedFileName) {
      var rawText = GetType().Assembly.GetEmbeddedFile(embeddedFileName);
      rawText = ReplaceWhitespaceWithDelimiter(rawText, RevokedKeysDelimiter);
      var retVal = new List<string>(rawText.Split(RevokedKeysDelimiter));
      return retVal;
    }

    private string ReplaceWhitespaceWithDelimiter(string text, char delimiter) {
      // Only runs of two or more whitespace characters become a delimiter: "a,b\r\nc" becomes
      // "a,b,c", but a lone newline or space stays in the text.
      var regex = new Regex(@"\s{2,}");
      text = regex.Replace(text, delimiter.ToString()).Trim();
      return text;
    }

  }

}
