/*
 * Holds the settings for adding a new project. Both constructors set every field and start
 * ProjectType at ClassLib, so callers needing another kind must set ProjectType afterwards.
 */
using System;
using FensaFen.Core;

namespace FensaFen.VisualStudio.DTE {
  public enum ProjectType {
    ClassLib,
    Console,
    SilverlightApp,
    SilverlightLib,
    Windows,
    WPF
  }

  /// <summary>
  /// Parameters to be used when adding a new project.
  /// </summary>
  public struct NewProjectInfo {
    /// <summary>
    /// SolutionFolderName is left empty here, and the caller chooses whether the existing directory
    /// is deleted.
    /// </summary>
    public NewProjectInfo(
        string path, string projectName, DotNetLanguage language, bool deleteExistingProjectDir) {
      Path = path;
      ProjectName = projectName;
      Language = language;
      ProjectType = ProjectType.ClassLib;
      SolutionFolderName = String.Empty;
      DeleteExistingProjectDir = deleteExistingProjectDir;
    }

    /// <summary>
    /// DeleteExistingProjectDir is always false with this constructor.
    /// </summary>
    public NewProjectInfo(string path, string projectName, string solutionFolderName, DotNetLanguage language) {
      Path = path;
      ProjectName = projectName;
      Language = language;
      ProjectType = ProjectType.ClassLib;
      SolutionFolderName = solutionFolderName;
      DeleteExistingProjectDir = false;
    }

    /// <summary>
    /// The project root directory.
    /// </summary>
    public string Path;

    /// <summary>
    /// The project name.
    /// </summary>
    public string ProjectName;

    public ProjectType ProjectType;

    public DotNetLanguage Language;

    public string SolutionFolderName;

    public bool DeleteExistingProjectDir;
  }
}
