using System;
using System.Reflection;

namespace FensaFen.Tests {
  /// <summary>
  /// Test-only: puts the classic FensaFen.Util licence in the state that a passed check leaves (an
  /// Enterprise authorization code on AuthHelper.Instance), by reflection on Util's internal state
  /// (no key is made or read). The same state as FensaFen.Util.Tests' LicensedState.
  /// </summary>
  public static class ClassicLicenseState {

    public static void SetLicensed() {
      var authHelperType = Type.GetType("FensaFen.Util.AuthHelper, FensaFen.Util", true);
      var codeType = Type.GetType("FensaFen.Util.AuthorizationCode, FensaFen.Util", true);
      var authHelper = authHelperType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
      authHelperType.GetField("mAuthorizationCode", BindingFlags.Instance | BindingFlags.NonPublic)
        .SetValue(authHelper, Enum.Parse(codeType, "Enterprise"));
    }
  }
}
