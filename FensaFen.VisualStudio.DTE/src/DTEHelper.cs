using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using FensaFen.Core;

namespace FensaFen.VisualStudio.DTE {
  /// <summary>
  /// Helper routines over the Visual Studio automation model (DTE) used by the code generator, the EDM designer
  /// extension and the build tasks.
  /// </summary>
  public class DTEHelper {

    public const string DteName = "VisualStudio.DTE";

    /// <summary>
    /// prjBuildAction value of an embedded resource.
    /// </summary>
    private const int BuildActionEmbeddedResource = 3;

    private static readonly XNamespace MsBuildNs = "http://schemas.microsoft.com/developer/msbuild/2003";

    private DTE2 mDTE;

    [DllImport("ole32.dll")]
    public static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);
    [DllImport("ole32.dll")]
    public static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

    public DTEHelper(DTE2 pDTE2) {
      mDTE = pDTE2;
    }

    public DTE2 DTE { get { return mDTE; } }

    /// <summary>
    /// The Silverlight projects of the current solution.
    /// </summary>
    public IList<Project> SilverlightProjects {
      get { return GetProjects().Where(p => p.IsSilverlightProject()).ToList(); }
    }

    /// <summary>
    /// The Windows Store projects of the current solution.
    /// </summary>
    public IList<Project> WindowsStoreProjects {
      get { return GetProjects().Where(p => p.IsWindowsStoreProject()).ToList(); }
    }

    public IEnumerable<Project> GetProjects() {
      return mDTE.Solution.Projects.Cast<Project>();
    }

    /// <summary>
    /// Writes a line to the named pane of the output window, creating the pane when it is missing.
    /// </summary>
    public void WriteToOutputWindow(string pPaneName, string pMessage) {
      var panes = mDTE.ToolWindows.OutputWindow.OutputWindowPanes;
      OutputWindowPane pane = panes.Cast<OutputWindowPane>().FirstOrDefault(p => p.Name == pPaneName) ?? panes.Add(pPaneName);
      pane.OutputString(pMessage + Environment.NewLine);
    }

    /// <summary>
    /// Writes a line to the "DevForce" pane of the output window.
    /// </summary>
    public void WriteToOutputWindow(string pMessage) {
      WriteToOutputWindow("DevForce", pMessage);
    }

    public ProjectItem GetProjectItemByFileName(string pFileName) {
      return mDTE.Solution.FindProjectItem(pFileName);
    }

    /// <summary>
    /// The running IDE instances registered in the running object table.
    /// </summary>
    public static IList<DTE2> FindCurrentDTE() {
      return GetRunningDTEs().Select(kv => kv.Value).ToList();
    }

    /// <summary>
    /// The IDE instance registered under this process's own id (for example "!VisualStudio.DTE.17.0:4312"), or null.
    /// </summary>
    public static DTE2 GetCurrentDTE() {
      var id = ":" + System.Diagnostics.Process.GetCurrentProcess().Id;
      return GetRunningDTEs().Where(kv => kv.Key.EndsWith(id)).Select(kv => kv.Value).FirstOrDefault();
    }

    private static IEnumerable<KeyValuePair<string, DTE2>> GetRunningDTEs() {
      var result = new List<KeyValuePair<string, DTE2>>();
      IRunningObjectTable rot;
      IBindCtx bindCtx;
      try {
        if (GetRunningObjectTable(0, out rot) != 0 || CreateBindCtx(0, out bindCtx) != 0) return result;
      } catch (DllNotFoundException) {
        // no running object table on this system (no ole32): no IDE is running
        return result;
      }
      IEnumMoniker enumMoniker;
      rot.EnumRunning(out enumMoniker);
      var monikers = new IMoniker[1];
      while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0) {
        string displayName;
        monikers[0].GetDisplayName(bindCtx, null, out displayName);
        if (!displayName.StartsWith("!" + DteName, StringComparison.OrdinalIgnoreCase)) continue;
        object obj;
        rot.GetObject(monikers[0], out obj);
        var dte = obj as DTE2;
        if (dte != null) result.Add(new KeyValuePair<string, DTE2>(displayName, dte));
      }
      return result;
    }

    /// <summary>
    /// Reads a metadata value of the project item from the msbuild project file; null when it is not set.
    /// </summary>
    public static string GetCustomAttribute(ProjectItem pProjectItem, string pName) {
      var item = FindItemElement(pProjectItem, LoadProjectFile(pProjectItem.ContainingProject));
      var value = item == null ? null : item.Element(MsBuildNs + pName);
      return value == null ? null : value.Value;
    }

    /// <summary>
    /// Writes a metadata value of the project item into the msbuild project file.
    /// </summary>
    public static void SetCustomAttribute(ProjectItem pProjectItem, string pName, string pValue) {
      var project = pProjectItem.ContainingProject;
      var doc = LoadProjectFile(project);
      var item = FindItemElement(pProjectItem, doc);
      if (item == null) {
        throw new ArgumentException("Project item not found in the project file: " + pProjectItem.Name);
      }
      item.SetElementValue(MsBuildNs + pName, pValue);
      doc.Save(project.FullName);
    }

    public static void SetAsEmbeddedResource(ProjectItem pProjectItem) {
      pProjectItem.Properties.Item("BuildAction").Value = BuildActionEmbeddedResource;
    }

    /// <summary>
    /// The project items of the project (with their nested items when recursive) that the filter accepts.
    /// </summary>
    public static IEnumerable<ProjectItem> GetProjectItems(Project pProject, bool pRecursive, Func<ProjectItem, bool> pFilter) {
      return GetProjectItems(pProject.ProjectItems, pRecursive).Where(pFilter).ToList();
    }

    private static IEnumerable<ProjectItem> GetProjectItems(ProjectItems pItems, bool pRecursive) {
      if (pItems == null) yield break;
      foreach (ProjectItem pi in pItems) {
        yield return pi;
        if (pRecursive) {
          foreach (var child in GetProjectItems(pi.ProjectItems, true)) yield return child;
        }
      }
    }

    public static ProjectItem GetProjectItemByName(Project pProject, string pName) {
      return GetProjectItems(pProject, true, pi => String.Compare(pi.Name, pName, true) == 0).FirstOrDefault();
    }

    public static ProjectItem GetProjectItemByFileName(Project pProject, string pFileName) {
      return GetProjectItems(pProject, true, pi => pi.FileCount > 0 && String.Compare(pi.get_FileNames(0), pFileName, true) == 0).FirstOrDefault();
    }

    public static ProjectItem GetProjectItemStartsWithName(Project pProject, string pName) {
      return GetProjectItems(pProject, true, pi => pi.Name.StartsWith(pName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }

    public static ProjectItem AddFileToProject(Project pProject, string pFileName) {
      string full;
      // A bare name is resolved against the project's folder; any name with a directory part is
      // used as given.
      if (Path.GetDirectoryName(pFileName).Length > 0)
        full = pFileName;
      else
        full = Path.Combine(GetProjectDirectory(pProject), pFileName);
      if (!File.Exists(full))
        throw new FensaFenException("File does not exist: " + full);
      return pProject.ProjectItems.AddFromFile(full);
    }

    public static void AddReference(Project pProject, string pReferenceName) {
      ((VSLangProj.VSProject)pProject.Object).References.Add(pReferenceName);
    }

    public static string GetAssemblySimpleName(Project pProject) {
      return (string)pProject.Properties.Item("AssemblyName").Value;
    }

    public static string GetProjectDirectory(Project pProject) {
      return Path.GetDirectoryName(pProject.FullName);
    }

    public static DotNetLanguage GetLanguageUsedInDirectory(string pFileName) {
      if (String.IsNullOrEmpty(pFileName)) return null;
      var dir = Path.GetDirectoryName(pFileName);
      var projName = Directory.GetFiles(dir, "*.csproj").Concat(Directory.GetFiles(dir, "*.vbproj")).FirstOrDefault();
      if (String.IsNullOrEmpty(projName)) return null;
      return GetLanguageFromProjectFileName(projName);
    }

    public static DotNetLanguage GetLanguageFromProjectFileName(string pProjectFileName) {
      string ext = Path.GetExtension(pProjectFileName);
      if (String.Compare(ext, ".csproj", true) == 0)
        return DotNetLanguage.CSharp;
      if (String.Compare(ext, ".vbproj", true) == 0)
        return DotNetLanguage.VB;
      return DotNetLanguage.Default;
    }

    /// <summary>
    /// The project type guids given in the msbuild project file (empty when there are none).
    /// </summary>
    internal static string GetProjectTypeGuids(Project pProject) {
      if (String.IsNullOrEmpty(pProject.FullName) || !File.Exists(pProject.FullName)) return string.Empty;
      var guids = LoadProjectFile(pProject).Descendants(MsBuildNs + "ProjectTypeGuids").FirstOrDefault();
      return guids == null ? string.Empty : guids.Value;
    }

    private static XDocument LoadProjectFile(Project pProject) {
      return XDocument.Load(pProject.FullName);
    }

    private static XElement FindItemElement(ProjectItem pProjectItem, XDocument pProjectDoc) {
      var projectDir = GetProjectDirectory(pProjectItem.ContainingProject);
      var fileName = Path.GetFullPath(pProjectItem.get_FileNames(0));
      return pProjectDoc.Root.Elements(MsBuildNs + "ItemGroup").Elements()
        .FirstOrDefault(e => e.Attribute("Include") != null &&
          String.Compare(Path.GetFullPath(Path.Combine(projectDir, e.Attribute("Include").Value.Replace('\\', Path.DirectorySeparatorChar))), fileName, true) == 0);
    }
  }
}
