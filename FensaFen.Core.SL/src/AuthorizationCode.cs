using System;
using System.Linq;
using System.Windows;
using FensaFen.Core;

namespace FensaFen.Core {
  /// <summary>Specifies the code that determines the specific aspects of DevForce that are
  /// authorized. 
  /// <remarks>
  /// 'Authorization' has a deeper meaning for security within DevForce. 'Authorized' refers to 
  /// which aspect of the DevForce framework are available for use, and which are not. There are two tiers of 
  /// authorization: the first determines which aspects of the DevForce infrastructure the developer has mastery over. The 
  /// second describes the amount of the DevForce system that has been unlocked/wired up by the developer. The latter
  /// level deals with specific domain model entity types, their properties/methods and other resources is referred to by DevForce 
  /// as 'Rights'.
  /// <para>Order not specified.</para>
  /// <para>See also: <see cref="AuthorizationRight"/></para>
  /// </remarks>
  /// </summary>
  [Flags]
  internal enum AuthorizationCode {
    /// <summary>
    /// Constant used for bitmask validation of the authorization code. It should never actually occur
    /// here, and will trip an 'invalid' response if it does.
    /// </summary>
    Reserved = 0x1,

    X_AnyFlavor    = 0xff9,
    X_AnyProduct   = X_AnySeat | X_AnyClient,

    X_AnySeat      = X_AnyProfessional | X_AnyEnterprise,
    X_AnyClient    = X_AnyWinClient | X_AnySilverlight,
    X_AnyUniversal = X_AnySeat | X_AnyClient,

    X_AnyEnterprise    = Enterprise | DataCenter,
    X_AnyProfessional  = Professional | Express,
    X_AnyWinClient     = WinClient | WinformsOnly,
    X_AnySilverlight   = Silverlight | SilverlightExpress,

    Enterprise       = 0x010,
    Professional     = 0x020,
    WinClient        = 0x040,
    Silverlight      = 0x080,
    Express          = 0x100,
    DataCenter       = 0x200,
    WinformsOnly     = 0x400,
    SilverlightExpress = 0x800,

    AllPermissions     = X_AnyFlavor,

    DataCenterServer   = 0x008,
  }

  internal static class AuthorizationCodeExtensionFns {
    public static bool IsValid(this AuthorizationCode code) {
      // Reserved is the bit 0x1. Any code containing it is rejected before the other checks.
      if ((code & AuthorizationCode.Reserved) > 0) {
        return false;
      } 
      // Only product bits are kept here. The check below requires exactly one, so Silverlight
      // alone passes, while Silverlight | Express, or no product bit at all, fails.
      var prodCode = code & AuthorizationCode.X_AnyProduct;

      // This rejects any code not naming exactly one product edition, including DataCenterServer
      // on its own.
      if (!HasOnly1BitSet(prodCode)) return false;

      var otherCode = (code & ~AuthorizationCode.AllPermissions);
      // Bits outside AllPermissions are rejected, so a code can carry one product bit plus only
      // those extra flags that AllPermissions covers.
      if (otherCode != (AuthorizationCode)0) return false;

      return true;

    }

    static bool HasOnly1BitSet(AuthorizationCode code) {
      // Counts set bits across all four bytes of the int, so sign and high bits are included in
      // the count.
      var bytes = BitConverter.GetBytes((int)code);
      var bitList = new CryptoFns.BitList(bytes);
      return bitList.Count((b) => b) == 1;
    }
  }

}
