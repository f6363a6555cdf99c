using System;
using EnvDTE;

namespace FensaFen.VisualStudio.DTE {
  /// <summary>
  /// Extension forms of the <see cref="DTEHelper"/> project routines.
  /// </summary>
  public static class ProjectExtensions {

    /// <summary>
    /// Project type GUIDs looked for in a project's type GUID list. They keep their braces, and
    /// matching ignores letter case.
    /// </summary>
    public const string SilverlightProjectTypeGuid = "{A1591282-1198-4647-A2B1-27E5FF5F6F3B}";
    public const string WindowsStoreProjectTypeGuid = "{BC8A1FFA-BEE3-4634-8014-F334798102B3}";

    public static ProjectItem GetProjectItemByName(this Project project, string name) {
      return DTEHelper.GetProjectItemByName(project, name);
    }

    public static ProjectItem GetProjectItemByFileName(this Project project, string fileName) {
      return DTEHelper.GetProjectItemByFileName(project, fileName);
    }

    public static System.Collections.Generic.IEnumerable<ProjectItem> GetProjectItems(this Project project, bool recursive, Func<ProjectItem, bool> filter) {
      return DTEHelper.GetProjectItems(project, recursive, filter);
    }

    public static void AddReference(this Project project, string referenceName) {
      DTEHelper.AddReference(project, referenceName);
    }

    public static bool IsSilverlightProject(this Project project) {
      // This is a substring test over the whole GUID list, so the GUID counts wherever it stands
      // in that list and in any letter case.
      return DTEHelper.GetProjectTypeGuids(project).IndexOf(SilverlightProjectTypeGuid, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsWindowsStoreProject(this Project project) {
      return DTEHelper.GetProjectTypeGuids(project).IndexOf(WindowsStoreProjectTypeGuid, StringComparison.OrdinalIgnoreCase) >= 0;
    }
  }
}
