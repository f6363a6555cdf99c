using System;
using System.IO;
using Xunit;

namespace FensaFen.VisualStudio.TemplateWizards.Tests {

  /// <summary>The New Project dialog's part as examples/VisualStudioHost does it.</summary>
  public class WizardTests {

    [Fact]
    public void NTierWizardAddsTheServerProjectAndPointsTheClientAtItsPort() {
      var dir = NewDir();
      var dte = VisualStudioHost.Program.RunWizard(dir, "ntier");

      // The n-tier wizard leaves two projects: the client and SampleWeb.
      Assert.Equal(2, dte.Solution.Count);
      var server = File.ReadAllText(Path.Combine(dir, "SampleWeb", "SampleWeb.csproj"));
      Assert.Contains("<AssemblyName>SampleWeb</AssemblyName>", server);
      Assert.Contains("<TargetFrameworkVersion>v4.5</TargetFrameworkVersion>", server);
      // The client's App.config must name the server project's port.
      Assert.Contains("serverPort=\"57112\"", File.ReadAllText(Path.Combine(dir, "Sample", "App.config")));
    }

    [Fact]
    public void SilverlightWizardStopsWhenSilverlightIsNotInstalled() {
      // Assert.Throws needs exactly NotSupportedException, not a subtype, and the message must
      // match word for word.
      var e = Assert.Throws<NotSupportedException>(() => VisualStudioHost.Program.RunWizard(NewDir(), "silverlight"));
      Assert.Equal("Silverlight is not installed.", e.Message);
    }

    private static string NewDir() {
      return Path.Combine(Path.GetTempPath(), "wizardtests-" + Guid.NewGuid().ToString("N"));
    }
  }
}
