using System;
using System.Reflection;

namespace FensaFen.Tests {
  /// <summary>
  /// Test-only: puts FensaFen.Core in the licence state that a passed licence check leaves, by
  /// reflection on Core's internal state (no key is made or read). After <see cref="SetLicensed"/>:
  /// AuthHelper.Instance.ProductKeyInfo is a valid ProductKeyInfo (EnterpriseUniv | DataCenterServer,
  /// one year ahead, 10 users), AuthHelper.Instance.AuthorizedFrom is Assembly, AuthHelper.LicenseLoaded
  /// is true and, where FensaFenConfig is already initialized, its InitializationException is null.
  /// Call it before the code under test creates an EntityManager or logs in to the server.
  /// </summary>
  public static class LicenseState {

    public static void SetLicensed() {
      var core = Type.GetType("FensaFen.Core.FensaFenConfig, FensaFen.Core", true).Assembly;
      var codeType = core.GetType("FensaFen.Core.AuthorizationCode", true);
      var code = Enum.ToObject(codeType, (int)Enum.Parse(codeType, "EnterpriseUniv") | (int)Enum.Parse(codeType, "DataCenterServer"));

      var keyInfoType = core.GetType("FensaFen.Core.ProductKeyInfo", true);
      var keyInfo = Activator.CreateInstance(keyInfoType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
        new object[] { code, DateTime.Today.AddYears(1), 10 }, null);

      var authHelperType = core.GetType("FensaFen.Core.AuthHelper", true);
      var authHelper = authHelperType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
      SetProperty(authHelper, "ProductKeyInfo", keyInfo);
      SetProperty(authHelper, "AuthorizedFrom", Enum.Parse(core.GetType("FensaFen.Core.AuthorizedFrom", true), "Assembly"));
      authHelperType.GetProperty("LicenseLoaded", BindingFlags.Static | BindingFlags.Public).SetValue(null, true, null);

      var configType = core.GetType("FensaFen.Core.FensaFenConfig", true);
      if ((bool)configType.GetProperty("Initialized").GetValue(null, null)) {
        var config = configType.GetProperty("Instance").GetValue(null, null);
        SetProperty(config, "InitializationException", null);
      }
    }

    private static void SetProperty(object target, string name, object value) {
      target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .SetValue(target, value, null);
    }
  }
}
