using System;
using System.IO;
using Microsoft.Win32;

namespace FensaFen.Core {
  /// <summary>
  /// The executables path part of InternalFns (the installer helpers and the template wizards).
  /// </summary>
  internal static partial class InternalFns {

    /// <summary>
    /// The folders of an installation that a caller may ask for.
    /// </summary>
    public enum FensaFenExecutableType {
      /// <summary>The product folder itself (the sample database, the "Instructional Units").</summary>
      Full,
      /// <summary>The "Learning Resources" folder (the splash pages).</summary>
      Style,
      /// <summary>The remoting server folder; the "TemplateBackups" sit beside it.</summary>
      RemotingServer,
      /// <summary>The folder of the FensaFen assemblies: the product folder.</summary>
      Assemblies
    }

    private const string FensaFenProgramFilesFolderRegistryKey = @"SOFTWARE\Microsoft\.NETFramework\AssemblyFolders\FensaFen2010";

    private const string FensaFenProgramFilesFolderRegistryKey64 = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\AssemblyFolders\FensaFen2010";

    /// <summary>
    /// Returns the folder of the given kind under the product folder. The product folder is the
    /// default value of the install's AssemblyFolders key (64-bit key first); where there is none,
    /// the folder of the running program.
    /// </summary>
    public static string GetFensaFenExecutablesPath(FensaFenExecutableType pExecutableType) {
      var folder = GetProgramFilesFolder(FensaFenProgramFilesFolderRegistryKey64)
        ?? GetProgramFilesFolder(FensaFenProgramFilesFolderRegistryKey)
        ?? AppDomain.CurrentDomain.BaseDirectory;
      switch (pExecutableType) {
        case FensaFenExecutableType.Style:
          return Path.Combine(folder, "Learning Resources");
        case FensaFenExecutableType.RemotingServer:
          return Path.Combine(folder, "RemotingServer");
        default:
          return folder;
      }
    }

    private static string GetProgramFilesFolder(string pKeyName) {
      using (var key = Registry.LocalMachine.OpenSubKey(pKeyName, false)) {
        var folder = key == null ? null : key.GetValue(string.Empty) as string;
        return string.IsNullOrEmpty(folder) ? null : folder;
      }
    }
  }
}
