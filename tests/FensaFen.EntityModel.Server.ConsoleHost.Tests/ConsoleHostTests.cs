using System.Diagnostics;
using System.IO;
using DALModel;
using FensaFen.Core;
using FensaFen.Core.Composition;
using Xunit;

namespace FensaFen.EntityModel.Server.ConsoleHost.Tests {
  public class ConsoleHostTests {
    /// <summary>
    /// The host, started as the README starts it, answers a client on its port; with no key its
    /// login answers with the licence error (the client side is put past its own check); Enter stops it.
    /// </summary>
    [Fact]
    public void HostServesTheEntityServiceUntilEnter() {
      var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FensaFen.EntityModel.Server.ConsoleHost.exe");
      var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
      };
      using (var process = Process.Start(psi)) {
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Press <Enter> to exit server.")) { }
        Assert.NotNull(line);

        FensaFen.Tests.LicenseState.SetLicensed();
        var em = new NorthwindIBEntities(true, null, EntityServiceOption.UseDistributedService, CompositionContext.Fake.Name);
        Assert.True(em.IsConnected);
        var ex = Assert.ThrowsAny<System.Exception>(() => em.Login(null));
        Assert.Equal(PersistenceFailure.License, Assert.IsAssignableFrom<EntityServerException>(ex).FailureType);

        process.StandardInput.WriteLine();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(0, process.ExitCode);
      }
    }
  }
}
