using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FensaFen.Persistence.Tests {
  /// <summary>
  /// The console host started as its own process from this folder (so it reads the tests' FensaFen.ibconfig:
  /// Remoting on port 9111, the model in this assembly) and a client PersistenceManager that reaches it over
  /// Remoting.
  /// </summary>
  [Collection("Database")]
  public class RemoteHostTests {
    private static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

    internal static Process StartHost(string pExe, string pArguments = "") {
      var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, pExe) + "\" " + pArguments) {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = BaseDir
      };
      return Process.Start(psi);
    }

    [Fact]
    public void ConsoleHostServesRemotingClientsUntilEnter() {
      TestSupport.CreateSchema();
      using (var host = StartHost("FensaFen.Persistence.Server.ConsoleHost.exe")) {
        try {
          Assert.Equal("Press <Enter> to end publication.", host.StandardOutput.ReadLine());
          using (TestSupport.Licensed()) {
            var pm = PersistenceJobTests.LoggedIn(TestSupport.CompanyA, PersistenceServiceOption.UseRemoteService);
            Assert.True(pm.UsesRemotePersistenceService);
            var beta = pm.GetEntities<Customer>(new EntityQuery(typeof(Customer), Customer.NameEntityColumn, EntityQueryOp.EQ, "Beta")).Single();
            Assert.Equal(new[] { 12 }, beta.Orders.Select(o => o.Id).ToArray());
            beta.Name = "Remote";
            Assert.True(pm.SaveChanges().Ok);
            Assert.Equal("Remote", TestSupport.Scalar("select \"Name\" from \"Customer\" where \"Id\" = 2"));
            pm.Logout();
          }
          host.StandardInput.WriteLine();
          Assert.True(host.WaitForExit(30000));
          Assert.Equal(0, host.ExitCode);
        } finally {
          if (!host.HasExited) host.Kill();
        }
      }
    }
  }
}
