/*
 * Writes an App.exe.config into an isolated AppDomain, or none at all, and reads FensaFenConfig
 * there, so each test sees a configuration singleton that has not been built yet. ReadConfig packs
 * the values into "default|serverPort|serviceName|loggingPort|probeNames#tryList".
 */
using System;
using System.Linq;
using Xunit;

namespace FensaFen.Core.Tests {
  public class ConfigurationTests {
    /// <summary>
    /// IgnoreSectionHandler lets the .NET configuration system accept the fensafen.configuration
    /// element without parsing it.
    /// </summary>
    const string AppConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""fensafen.configuration"" type=""System.Configuration.IgnoreSectionHandler"" />
  </configSections>
  <fensafen.configuration xmlns=""http://schemas.fensafen.example/2010/FensaFenConfig"" version=""6.00"">
    <logging logFile=""MyLog.xml"" port=""9933"" />
    <objectServer remoteBaseURL=""http://localhost"" serverPort=""9123"" serviceName=""MyService"" />
    <probeAssemblyNames><probeAssemblyName name=""MyModel"" /></probeAssemblyNames>
  </fensafen.configuration>
</configuration>";

    [Fact]
    public void ProgramConfigFileIsFoundAndRead() {
      var result = IsolatedDomain.Run<string>(IsolatedDomain.Create(AppConfig), ReadConfig, "result");
      // False because a file was found; the other values come from the objectServer, logging and
      // probeAssemblyNames elements. Everything after '#' is the try list, which is cut off here.
      Assert.Equal("False|9123|MyService|9933|MyModel", result.Substring(0, result.IndexOf('#')));
      Assert.Contains("App.exe.config - found", result);
    }

    [Fact]
    public void DefaultsWhenNoConfigFileAndTheTryListSaysSo() {
      // With no file, IsDefaultVersion comes first as True.
      var result = IsolatedDomain.Run<string>(IsolatedDomain.Create(null), ReadConfig, "result");
      Assert.StartsWith("True|", result);
      Assert.Contains("App.exe.config - not found", result);
      Assert.Contains("Warning: No .config file found - using default configuration.", result);
      // AssertNonDefaultVersion(true) runs in a domain with no config file and throws
      // FensaFenException there, and the exception surfaces from Run; the domain is still unloaded
      // in Run's finally block.
      var ex = Assert.Throws<FensaFenException>(() => IsolatedDomain.Run<string>(IsolatedDomain.Create(null), AssertNonDefault, "result"));
    }

    [Fact]
    public void VerifierIndexerGivesTheValueOfAnArgument() {
      var element = new Configuration.VerifierElement();
      element.VerifierArgs.Add(new Configuration.VerifierArgElement { Name = "minValue", Value = "5" });
      // The indexer looks up the argument whose Name matches and returns its Value.
      Assert.Equal("5", element["minValue"]);
    }

    static void ReadConfig() {
      var cfg = FensaFenConfig.Instance;
      AppDomain.CurrentDomain.SetData("result", string.Join("|", cfg.IsDefaultVersion, cfg.ObjectServer.ServerPort,
        cfg.ObjectServer.ServiceName, cfg.Logging.Port, string.Join(",", cfg.ProbeAssemblyNames)) + "#" + string.Join("\n", cfg.TryList));
    }

    static void AssertNonDefault() {
      FensaFenConfig.AssertNonDefaultVersion(true);
    }
  }
}
