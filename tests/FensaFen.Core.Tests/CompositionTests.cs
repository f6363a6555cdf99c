/*
 * Compiles a small parts assembly at run time, copies it into a fresh AppDomain, and composes
 * there, so the composition host starts empty and sees only that folder. Compose packs what the
 * host found into one pipe-separated string, which the test splits and checks. The second test
 * stays in the current domain and checks that adding a generator to a context leaves the context
 * it came from unchanged.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using FensaFen.Core.Composition;
using Microsoft.CSharp;
using Xunit;

namespace FensaFen.Core.Tests {
  public class CompositionTests {
    const string PartsSource = @"
namespace ProbedParts {
  // exported through the [InheritedExport] of ITraceLoggerProvider
  public class AppLoggerProvider : FensaFen.Core.ITraceLoggerProvider {
    public FensaFen.Core.ITraceLogger GetLogger() { return new FensaFen.Core.ConsoleLogger(); }
  }
}";

    [Fact]
    public void HostFindsExportsOfProbedAssembliesAndCoreDefaults() {
      // A folder of its own for each run keeps the fixed file name ProbedParts.dll, which
      // IsolatedDomain copies by that name, from clashing with earlier runs.
      var partsFile = Path.Combine(Path.GetTempPath(), "ProbedParts-" + Guid.NewGuid().ToString("N"), "ProbedParts.dll");
      Directory.CreateDirectory(Path.GetDirectoryName(partsFile));
      // FensaFen.Core.dll is taken from the test output folder so the compiled source can
      // implement ITraceLoggerProvider; the MEF assembly supplies the attributes behind
      // InheritedExport.
      var options = new CompilerParameters(new[] {
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FensaFen.Core.dll"), "System.ComponentModel.Composition.dll" }, partsFile);
      var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, PartsSource);
      Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<CompilerError>()));

      // With no config XML, only the parts file is added to the domain's folder; Compose runs
      // there and leaves its string under "result".
      var result = IsolatedDomain.Run<string>(IsolatedDomain.Create(null, partsFile), Compose, "result");

      var parts = result.Split('|');
      // the application's own assemblies are probed, FensaFen's are not.
      Assert.Contains("ProbedParts", parts[0].Split(','));
      Assert.DoesNotContain("FensaFen.Core", parts[0].Split(','));
      // Skip(1) drops the probe list, leaving the three type names in the order Compose writes
      // them.
      Assert.Equal(new[] { "ProbedParts.AppLoggerProvider", "FensaFen.Core.DefaultLoggerProvider", "ProbedParts.AppLoggerProvider" }, parts.Skip(1));
    }

    [Fact]
    public void WithGeneratorLeavesTheGeneratorsOfTheSourceContextAlone() {
      // first is the context WithGenerator returns; the second call's result is thrown away, so
      // first must still hold exactly one generator.
      var first = CompositionContext.Default.WithGenerator(typeof(IProbedService), () => new ProbedService());
      first.WithGenerator(typeof(IProbedService), () => new ProbedService());
      Assert.Single(first.GetExportedInstances(typeof(IProbedService)).Cast<object>());
    }

    /// <summary>
    /// Runs inside the isolated domain. It writes a string so the result can be read back with
    /// GetData.
    /// </summary>
    static void Compose() {
      var host = CompositionHost.Instance;
      AppDomain.CurrentDomain.SetData("result", string.Join("|",
        string.Join(",", host.ProbeAssemblies.Select(a => a.GetName().Name)),
        host.GetExportedInstance<ITraceLoggerProvider>(false).GetType().FullName,
        host.GetDefaultInstance<ITraceLoggerProvider>().GetType().FullName,
        host.GetExportedInstance<ITraceLoggerProvider>().GetType().FullName));
    }
  }
}
