using System;
using System.Linq;
using System.Text;
using FensaFen.Core;

namespace FensaFen.Core
{
    internal static class AuthorizationCodeExtensionFns
    {
        // Bits of the authorization code that may be set on a valid key.
        private const int KnownRightsMask = 0x1D71;

        public static bool IsValid(this AuthorizationCode code)
        {
            // Any InvalidMask bit rejects the code.
            if ( (code & AuthorizationCode.InvalidMask) > 0) return false;

            // special handling for POST-RTM implementations of Standard and Professional.  check that only one of these bits is de-masked.
            var productsOnly = code & AuthorizationCode.X_AnyProduct;
            // Exactly one product bit is required; none or several reject the code.
            if (!HasOnly1BitSet(productsOnly)) return false;

            // Reject codes carrying rights outside the known set.
            var authorizationRights = code & (AuthorizationCode)~KnownRightsMask;
            // Any bit outside KnownRightsMask rejects the code.
            if ((int) authorizationRights != 0) return false;
            return true;
        }

        // return true if only 1 of the product bits are set.
        private static bool HasOnly1BitSet(AuthorizationCode code)
        {
            // Counts the set bits across all four bytes of the int.
            var bytes = BitConverter.GetBytes((int)code);
            var bits = new BitList(bytes);
            return bits.Count(b => b) == 1;
        }

    }
}
