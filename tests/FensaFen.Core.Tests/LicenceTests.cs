using System;
using FensaFen.Core.Composition;
using Xunit;

namespace FensaFen.Core.Tests {
  public class LicenceTests {
    [Fact]
    public void WithoutAKeyTheLicenceCheckFailsIntoInitializationException() {
      // Each test uses a new isolated domain, so licence state set in one never reaches another.
      var result = IsolatedDomain.Run<string>(IsolatedDomain.Create(null), CheckLicence, "result");
      Assert.StartsWith("FensaFenLicenseException: Cannot find a valid license key in any domain model assembly.", result);
    }

    [Fact]
    public void ALicenceAlreadyHeldIsKeptWhenNoModelAssemblyCarriesOne() {
      var result = IsolatedDomain.Run<string>(IsolatedDomain.Create(null), CheckLicenceAfterPassedCheck, "result");
      Assert.Equal("no exception", result);
    }

    static void CheckLicenceAfterPassedCheck() {
      // Marks the licence as held before the check runs.
      FensaFen.Tests.LicenseState.SetLicensed();
      CheckLicence();
      // The result is overwritten only when the right was lost.
      if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.Universal)) AppDomain.CurrentDomain.SetData("result", "not authorized");
    }

    static void CheckLicence() {
      // the host's initialization runs the licence check (FensaFenConfig, then CompositionHost).
      var config = FensaFenConfig.Instance;
      var host = CompositionHost.Instance;
      var ex = config.InitializationException;
      // Reports the exception type and message, or "no exception".
      AppDomain.CurrentDomain.SetData("result", ex == null ? "no exception" : ex.GetType().Name + ": " + ex.Message);
    }
  }
}
