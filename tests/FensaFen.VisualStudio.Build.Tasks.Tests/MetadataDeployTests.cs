using System;
using System.IO;
using System.Linq;
using System.Text;
using FensaFen.Tests;
using FensaFen.VisualStudio.Build.Tasks;
using Xunit;

namespace FensaFen.VisualStudio.Build.Tasks.Tests {

  /// <summary>The build task after the Code First model assembly (examples/ShopCodeFirst) is built.</summary>
  public class MetadataDeployTests {
    /// <summary>
    /// The model assembly is loaded from the test output folder, so examples/ShopCodeFirst must be
    /// built and copied there before these tests run.
    /// </summary>
    private static readonly string ModelAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShopCodeFirst.dll");

    [Fact]
    public void WritesTheIbmmxOfTheBuiltCodeFirstModel() {
      LicenseState.SetLicensed();
      // A new GUID folder for each run keeps repeated or parallel runs from writing the same file.
      var file = Path.Combine(Path.GetTempPath(), "buildtask-" + Guid.NewGuid().ToString("N"), "ShopContext.ibmmx");
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      var generator = new ModelMetadataGenerator(ModelAssembly);

      var written = generator.WriteModels(file);

      Assert.Empty(generator.Errors);
      Assert.Equal(new[] { file }, written);
      var text = Encoding.UTF8.GetString(File.ReadAllBytes(file));
      Assert.Contains("EntityModelMetadata", text);
      Assert.Contains("ShopCodeFirst.Customer", text);
    }

    [Fact]
    public void AWrittenMetadataFileIsReleasedSoTheNextBuildCanRewriteIt() {
      LicenseState.SetLicensed();
      var file = Path.Combine(Path.GetTempPath(), "buildtask-" + Guid.NewGuid().ToString("N"), "ShopContext.ibmmx");
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      var info = new ModelMetadataGenerator(ModelAssembly).GenerateModels().Single();
      info.FileName = file;

      // The second write can only replace the file if the first one closed it; a handle left open
      // makes this call throw.
      info.WriteFormattedOutput();
      info.WriteFormattedOutput();

      Assert.Contains("ShopCodeFirst.Customer", File.ReadAllText(file));
    }

    [Fact]
    public void WithoutARunningIdeTheTaskWarnsAndAddsNothingToTheProject() {
      var dir = Path.Combine(Path.GetTempPath(), "buildtask-" + Guid.NewGuid().ToString("N"));
      Assert.True(VisualStudioHost.Program.RunBuildTask(dir));
      // RunBuildTask still returns true without an IDE, but the project file must gain no .ibmmx
      // item.
      Assert.DoesNotContain(".ibmmx", File.ReadAllText(Path.Combine(dir, "Sample.csproj")));
    }
  }
}
