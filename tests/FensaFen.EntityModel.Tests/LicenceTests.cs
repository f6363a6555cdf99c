using System;
using Xunit;

namespace FensaFen.EntityModel.Tests {
  public class LicenceTests {

    [Fact]
    public void WithoutAKeyConstructingAnEntityManagerReportsTheLicenceError() {
      // a fresh domain: Core's licence state starts clean, as in a program without a key
      var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory };
      var domain = AppDomain.CreateDomain("no-licence", null, setup);
      try {
        // The manager is built inside the fresh domain. Its outcome comes back as text through the
        // domain's data.
        domain.DoCallBack(CreateManager);
        var result = (string)domain.GetData("result");
        Assert.StartsWith("FensaFenLicenseException: Cannot find a valid license key", result);
      } finally {
        AppDomain.Unload(domain);
      }
    }

    /// <summary>
    /// Reports "created", or the exception's type name and message.
    /// </summary>
    static void CreateManager() {
      string result;
      try {
        new EntityManager(false);
        result = "created";
      } catch (Exception ex) {
        result = ex.GetType().Name + ": " + ex.Message;
      }
      AppDomain.CurrentDomain.SetData("result", result);
    }
  }
}
