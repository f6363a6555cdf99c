using System.Diagnostics;
using System.IO;
using Xunit;

namespace FensaFen.EntityModel.Server.ConsoleHost.Tests {
  public class ConsoleHostTests {
    [Fact]
    public void HostStartsUnderMonoAndWaitsForEnter() {
      var exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FensaFen.EntityModel.Server.ConsoleHost.exe");
      var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
      };
      using (var process = Process.Start(psi)) {
        process.StandardInput.WriteLine();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        Assert.Contains("Press <Enter> to exit server.", output);
        Assert.Equal(0, process.ExitCode);
      }
    }
  }
}
