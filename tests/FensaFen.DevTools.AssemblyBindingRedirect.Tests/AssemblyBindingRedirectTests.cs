using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

namespace FensaFen.DevTools.AssemblyBindingRedirect.Tests {
  public class AssemblyBindingRedirectTests {

    [Fact]
    public void ReportsNoConflictsWhereThereAreNone() {
      // The arguments are licensed and conflicting GAC.
      var run = new Run(true, false);
      Assert.Contains("message|Assembly Binding Redirect|No version conflicts found.", run.Output);
      Assert.Equal(run.Original, File.ReadAllText(run.MachineConfig));
      // Nothing changed, so no backup file may appear beside machine.config.
      Assert.Single(Directory.GetFiles(run.ConfigFolder, "machine.config*"));
    }

    [Fact]
    public void WritesTheRedirectOfAnotherGacVersionIntoTheMachineConfigCopyAndKeepsTheBackup() {
      // This is read before the run, to prove the runtime's own machine.config is left untouched.
      var machines = File.ReadAllText(RuntimeEnvironment.SystemConfigurationFile);
      var run = new Run(true, true);
      Assert.Contains("dialog|Version Conflict|DevExpress.Data.v22.2 22.2.5.0 22.2.7.0", run.Output);

      var doc = new XmlDocument();
      doc.Load(run.MachineConfig);
      var ns = new XmlNamespaceManager(doc.NameTable);
      ns.AddNamespace("asm", "urn:schemas-microsoft-com:asm.v1");
      // The assemblyBinding elements are in the asm.v1 namespace, so the XPath needs the prefix or
      // nothing matches.
      var redirect = (XmlElement)doc.SelectSingleNode("/configuration/runtime/asm:assemblyBinding/asm:dependentAssembly[asm:assemblyIdentity/@name='DevExpress.Data.v22.2' and asm:assemblyIdentity/@publicKeyToken='b88d1754d700e49a']/asm:bindingRedirect", ns);
      Assert.NotNull(redirect);
      Assert.Equal("22.2.5.0", redirect.GetAttribute("oldVersion"));
      Assert.Equal("22.2.7.0", redirect.GetAttribute("newVersion"));

      // Single fails unless exactly one other machine.config.* file, the backup, exists.
      var backup = Directory.GetFiles(run.ConfigFolder, "machine.config.*").Single(f => f != run.MachineConfig);
      Assert.Equal(run.Original, File.ReadAllText(backup));
      Assert.Equal(machines, File.ReadAllText(RuntimeEnvironment.SystemConfigurationFile));
    }

    [Fact]
    public void WithoutTheLicenceItStopsBeforeLookingAtTheGac() {
      var run = new Run(false, true);
      // Exactly one line shows the tool stopped before any GAC report.
      Assert.Single(run.Output);
      Assert.StartsWith("message|See Installation Guide|Assembly Binding Redirect is not available for ", run.Output[0]);
      Assert.Equal(run.Original, File.ReadAllText(run.MachineConfig));
    }

    /// <summary>
    /// One run of the tool in a child process (RedirectRun) whose machine.config is a copy of this
    /// runtime's (MONO_CFG_DIR) and, where asked, whose GAC also holds DevExpress.Data.v22.2 in
    /// version 22.2.7.0 and DevExpress.Utils.v22.2 in 22.2.5.0 (MONO_GAC_PREFIX) while the DevExpress
    /// suite supports 22.2.5.0.
    /// </summary>
    private class Run {
      public Run(bool pLicensed, bool pConflictingGac) {
        var dir = Path.Combine(Path.GetTempPath(), "abr-" + Guid.NewGuid().ToString("N"));
        var runtimeConfig = Path.GetDirectoryName(RuntimeEnvironment.SystemConfigurationFile);
        // The runtime's version folder name is kept, because MONO_CFG_DIR points at dir and Mono
        // looks in dir/mono/<version>/machine.config.
        ConfigFolder = Path.Combine(dir, "mono", Path.GetFileName(runtimeConfig));
        Directory.CreateDirectory(ConfigFolder);
        MachineConfig = Path.Combine(ConfigFolder, "machine.config");
        File.Copy(RuntimeEnvironment.SystemConfigurationFile, MachineConfig);
        // Mono's "config" file sits beside the version folder, not inside it.
        File.Copy(Path.Combine(Path.GetDirectoryName(runtimeConfig), "config"), Path.Combine(dir, "mono", "config"));
        Original = File.ReadAllText(MachineConfig);

        // "licensed" is passed only for a licensed run.
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FensaFen.DevTools.AssemblyBindingRedirect.Tests.exe") + "\"" + (pLicensed ? " licensed" : "")) {
          UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["MONO_CFG_DIR"] = dir;
        if (pConflictingGac) {
          var gac = Path.Combine(dir, "gacprefix");
          foreach (var assembly in new[] { "DevExpress.Data.v22.2/22.2.7.0", "DevExpress.Utils.v22.2/22.2.5.0" }) {
            // This follows the Mono GAC layout
            // lib/mono/gac/<name>/<version>__<publicKeyToken>/<name>.dll.
            var folder = Path.Combine(gac, "lib", "mono", "gac", Path.GetDirectoryName(assembly), Path.GetFileName(assembly) + "__b88d1754d700e49a");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Path.GetDirectoryName(assembly) + ".dll"), new byte[0]);
          }
          start.EnvironmentVariables["MONO_GAC_PREFIX"] = gac;
        }
        using (var process = Process.Start(start)) {
          // Both streams are read before waiting, so a full pipe buffer cannot block the child
          // until the 60 s timeout.
          var output = process.StandardOutput.ReadToEndAsync();
          var error = process.StandardError.ReadToEndAsync();
          Assert.True(process.WaitForExit(60000), "the tool did not end");
          // Only "message|" and "dialog|" lines count, and a trailing CR is trimmed so Windows
          // line endings compare equal.
          Output = output.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r'))
            .Where(l => l.StartsWith("message|") || l.StartsWith("dialog|")).ToArray();
          // On a nonzero exit, stderr becomes the failure message.
          Assert.True(process.ExitCode == 0, error.Result);
        }
      }

      public readonly string ConfigFolder;
      public readonly string MachineConfig;
      public readonly string Original;
      public readonly string[] Output;
    }
  }
}
