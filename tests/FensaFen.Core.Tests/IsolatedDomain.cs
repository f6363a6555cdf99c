using System;
using System.IO;

namespace FensaFen.Core.Tests {
  /// <summary>
  /// Runs a static method in a fresh AppDomain whose folder holds only FensaFen.Core, its
  /// dependencies, this test assembly and the files given, so process-wide singletons
  /// (FensaFenConfig, CompositionHost, AuthHelper) start clean. Results come back through SetData.
  /// </summary>
  internal static class IsolatedDomain {
    public static AppDomain Create(string configXml, params string[] extraFiles) {
      var dir = Path.Combine(Path.GetTempPath(), "ffcore-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      var bin = AppDomain.CurrentDomain.BaseDirectory;
      foreach (var name in new[] { "FensaFen.Core.dll", "DotNetZip.dll", "FensaFen.Core.Tests.dll" }) {
        File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
      }
      foreach (var file in extraFiles) {
        File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
      }
      var setup = new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "App.exe.config") };
      if (configXml != null) File.WriteAllText(setup.ConfigurationFile, configXml);
      return AppDomain.CreateDomain("ffcore-test", null, setup);
    }

    public static T Run<T>(AppDomain domain, CrossAppDomainDelegate action, string resultKey) {
      try {
        domain.DoCallBack(action);
        return (T)domain.GetData(resultKey);
      } finally {
        AppDomain.Unload(domain);
      }
    }
  }
}
