using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.DTE {
  public class PackageHelper {
    /// <summary>
    /// Search for a directory at the solution level whose name contains a supplied search string.
    /// Looks for a package repository either in a .nuget folder at the solution level,
    /// or by navigating up the directory structure and looking for a .nuget.config file.
    /// </summary>
    /// <param name="project">The project making the request.</param>
    /// <param name="searchString">Directory search string, typically the name of a NuGet package like "DevForce.Win",
    /// that must match the beginning of a directory name in the NuGet pacakge repository.</param>
    /// <returns>The path to the directory.</returns>
    /// <seealso cref="http://docs.nuget.org/docs/reference/nuget-config-file"/>
    public static string FindDevForceAssemblyHintPath(Project project, string searchString) {
      var projectDir = DTEHelper.GetProjectDirectory(project);
      // This assumes the solution has been saved to a file; otherwise FileName has no directory.
      var solutionDir = Path.GetDirectoryName(project.DTE.Solution.FileName);

      
      // This is the new way of finding packages using NuGet 2.0 format, 
      // you can simply place your packages under a 'packages' directory
      // at the solution level.
      var solutionLevelPackageDir = Path.Combine(solutionDir, "packages");
      if (Directory.Exists(solutionLevelPackageDir)) {
        // The search string is used as a file-system pattern. LastOrDefault takes the final name
        // returned, which with several versioned folders is usually the highest one, although
        // enumeration order isn't guaranteed.
        var enumDir = Directory.EnumerateDirectories(solutionLevelPackageDir, searchString);
        var devForceDir = enumDir.LastOrDefault();
        if (!string.IsNullOrEmpty(devForceDir))
          return devForceDir;
      }

      // This is the old way of finding packages if you don't want to place your
      // packages directory in the 'packages' directory under your solution directory.
      IList<string> directories = GetPossiblePaths(projectDir, solutionDir);

      // Directories are tried in the order GetPossiblePaths returns them, and the first config
      // whose repository has a matching folder wins.
      foreach (var directory in directories) {
        var configFile = Path.Combine(directory, "NuGet.Config");
        var repositoryPath = GetRepositoryPath(configFile);
        if (!string.IsNullOrEmpty(repositoryPath)) {
          var devForceDir = Directory.EnumerateDirectories(repositoryPath, searchString).LastOrDefault();
          if (!string.IsNullOrEmpty(devForceDir))
            return devForceDir;
        }

      }

      return null;
    }

    /// <summary>
    /// Get a list of directories that we should look in to find a .nuget.config file.
    /// </summary>
    /// <param name="projectPath">Location of the project calling NuGet.</param>
    /// <param name="solutionPath">Location of the current solution.</param>
    /// <returns></returns>
    /// <seealso cref="http://docs.nuget.org/docs/reference/nuget-config-file"/>
    private static IList<string> GetPossiblePaths(string projectPath, string solutionPath) {
      // The order is the solution .nuget folder, then the project directory up to the drive root,
      // then the per-user NuGet folder. Earlier entries take priority.
      var possiblePaths = new List<string>();

      // Add the .nuget folder for the 'solution \ .nuget' subfolder.
      // We tried this first because it's doesn't take much time, 
      // but for larger projects this can still take several seconds per project.
      var solutionLevelFolder = Path.Combine(solutionPath, ".nuget");
      if (Directory.Exists(solutionLevelFolder)) {
        possiblePaths.Add(solutionLevelFolder);
      }

      // Iterate through the 'project' directory and all of its parent directories
      // to find the .nuget.config file.  This can be time consuming.
      for (var current = new DirectoryInfo(projectPath); current != null && current.Exists; current = Directory.GetParent(current.FullName)) {
        possiblePaths.Add(current.FullName);
      }

      // Add the global profile
      var globalProfileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NuGet");
      if (Directory.Exists(globalProfileRoot)) {
        possiblePaths.Add(globalProfileRoot);
      }
      return possiblePaths;
    }

    /// <summary>
    /// Given the path to the NuGet.Config file, return the 'repository path' setting.
    /// </summary>
    /// <param name="configFile">path to the NuGet.Config file.</param>
    /// <returns>The 'repository path' setting in the supplied config file</returns>
    private static string GetRepositoryPath(string configFile) {

      if (!File.Exists(configFile))
        return null;
      XElement doc;
      // DTD processing is ignored and no resolver is set, so loading the config never fetches
      // external entities.
      var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
      using (var reader = XmlReader.Create(configFile, settings)) {
        doc = XElement.Load(reader);
      }
      // The first element anywhere named "config" is used, whatever its namespace.
      var configRoot = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "config");
      if (configRoot == null)
        return null;

      var checkElements =
          from e in configRoot.Elements()
          where e.Name.LocalName == "add"
          select e;
      foreach (var e in checkElements) {
        // An add element without a key or value attribute throws NullReferenceException.
        var key = e.Attribute("key").Value;
        if (key == "repositoryPath") {
          var value = Path.Combine(Path.GetDirectoryName(configFile), e.Attribute("value").Value);
          // A repositoryPath that does not exist on disk is skipped and the search continues. A
          // relative value is resolved against the config file's location.
          if (Directory.Exists(value)) {
            return value;
          }
        }
      }
      return null;
    }
  }
}
