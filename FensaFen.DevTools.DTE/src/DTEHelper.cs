/*
 * Wraps Visual Studio automation (DTE) for tools that drive the IDE. The static members find a
 * running IDE through the COM Running Object Table or start a new one. An instance built around
 * that DTE2 handles solution, project, reference, global variable and toolbox work. The ROT search
 * tries the known DTE ProgIDs newest first and matches only entries registered for the current
 * process id. Instance members share the DTE and the Solution2 captured in the constructor, and
 * project creation chains CreateProject, CreateNewProject and RemoveFileFromProject, adding a
 * temporary-folder move for directories that already exist.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using FensaFen.Util;
using VSLangProj;
using VSLangProj80;

namespace FensaFen.DevTools.DTE
{
  public class DTEHelper
  {
    /// <summary>
    /// Ordered newest to oldest, so every lookup loop over it returns the highest version it finds.
    /// The constants it names are compile-time values, so declaring them below is fine.
    /// </summary>
    public static string[] VsSearchList = { 
      DteName170, DteName160, DteName150, DteName140, DteName120, DteName110, DteName100, DteName90, DteName80, 
    };

    public const string DteName80 = "VisualStudio.DTE.8.0";
    public const string DteName90 = "VisualStudio.DTE.9.0";
    public const string DteName100 = "VisualStudio.DTE.10.0";
    public const string DteName110 = "VisualStudio.DTE.11.0";
    public const string DteName120 = "VisualStudio.DTE.12.0";
    public const string DteName140 = "VisualStudio.DTE.14.0";
    public const string DteName150 = "VisualStudio.DTE.15.0";
    public const string DteName160 = "VisualStudio.DTE.16.0";
    public const string DteName170 = "VisualStudio.DTE.17.0";

    private Solution2 mSolution;
    private DTE2 mDTE;

    [DllImport("ole32.dll")]
    public static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);
    [DllImport("ole32.dll")]
    public static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

    /// <summary>
    /// Returns the DTE of the first version in VsSearchList that has a ROT entry for this process
    /// id, so it finds an IDE only when this code runs inside that IDE's process. It returns null
    /// when nothing matches and a Running Object Table exists.
    /// </summary>
    public static DTE2 GetCurrentDTE()
    {
      DTE2 dte2 = null;
      for (int i = 0; i < VsSearchList.Length; i++)
      {
        dte2 = GetDTE2(VsSearchList[i]);
        if (dte2 != null)
          break;
      }
      // Where there is no Running Object Table (no COM, so no Visual Studio can run), the stand-in of
      // the IDE's automation objects is handed out.
      if (dte2 == null && !HasRunningObjectTable())
        dte2 = VisualStudio.StandIn.Dte.Current;
      return dte2;
    }

    /// <summary>
    /// An S_OK (0) result with a non-null table counts as present. Any exception from the native
    /// call, such as ole32.dll not being loadable, is read as no table.
    /// </summary>
    private static bool HasRunningObjectTable()
    {
      try
      {
        IRunningObjectTable rot;
        return GetRunningObjectTable(0, out rot) == 0 && rot != null;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Uses the same newest-first search as GetCurrentDTE but returns the matching ProgID, such as
    /// "VisualStudio.DTE.17.0". It returns an empty string when no version is found.
    /// </summary>
    public static string GetCurrentDTEVersionName()
    {
      for (int i = 0; i < VsSearchList.Length; i++)
      {
        if (GetDTE2(VsSearchList[i]) != null)
          return VsSearchList[i];
      }
      return String.Empty;
    }

    private static DTE2 GetDTE2(string dteName)
    {
      return ((DTE2)GetMSDEVFromGIT(BuildROTId(dteName)));
    }

    /// <summary>
    /// Builds the ROT display name to match: "VisualStudio.DTE.17.0" in process 4812 gives
    /// "!VisualStudio.DTE.17.0:4812".
    /// </summary>
    private static string BuildROTId(string dteName)
    {
      return "!" + dteName + ":" + System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    /// <summary>
    /// Starts a new IDE instance of the newest version whose ProgID is registered on the machine.
    /// GetTypeFromProgID returns null for unregistered ProgIDs, and the method returns null if none
    /// is registered.
    /// </summary>
    public static DTE2 GetNewDTE()
    {
      for (int i = 0; i < VsSearchList.Length; i++)
      {
        Type type = Type.GetTypeFromProgID(VsSearchList[i]);
        if (type != null)
          return (DTE2)Activator.CreateInstance(type);
      }
      return null;
    }

    /// <summary>
    /// A null DTE is accepted and leaves Solution null. Members that reach mSolution or mDTE then
    /// fail, so pass a live DTE for anything beyond the static helpers.
    /// </summary>
    public DTEHelper(DTE2 pDTE2)
    {
      mDTE = pDTE2;
      mSolution = pDTE2 == null ? null : (Solution2)pDTE2.Solution;
    }

    public DTE2 DTE { get { return mDTE; } }

    public Solution2 Solution { get { return mSolution; } }

    public Projects Projects { get { return mSolution.Projects; } }

    public string SolutionPath { get { return Path.GetDirectoryName(mSolution.FileName); } }

    public string SolutionFileName { get { return mSolution.FileName; } }

    public bool SolutionExists(string pPath)
    {
      return (FindSolutionFileName(pPath).Length > 0);
    }

    /// <summary>
    /// Returns the first *.sln in the folder, or an empty string if there is none.
    /// Directory.GetFiles throws if the folder does not exist.
    /// </summary>
    public string FindSolutionFileName(string pPath)
    {
      string[] files = Directory.GetFiles(pPath, "*.sln");
      if (files.Length == 0)
        return string.Empty;
      return files[0];
    }

    public bool GlobalExists(string pName)
    {
      return GetGlobal(pName) != null;
    }

    /// <summary>
    /// Names over 30 characters are rejected before the IDE is touched. The variable is marked as
    /// persisting so the IDE keeps it instead of dropping it when the session ends.
    /// </summary>
    public void SetGlobal(string pName, object pValue)
    {
      if (pName.Length > 30)
        throw new NotSupportedException("DTE variable names must be 30 characters or less");

      Globals dteGlobals = mDTE.Globals;
      dteGlobals[pName] = pValue;
      dteGlobals.set_VariablePersists(pName, true);
    }

    /// <summary>
    /// Any exception from the Globals indexer is turned into null, so a failed read, a missing
    /// variable and a stored null all look the same to callers.
    /// </summary>
    public object GetGlobal(string pName)
    {
      if (pName.Length > 30)
        throw new NotSupportedException("DTE variable names must be 30 characters or less");

      Globals dteGlobals = mDTE.Globals;
      try
      {
        return dteGlobals[pName];
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// When the read yields null, the default is stored with persistence on and then returned, so a
    /// later call finds the stored value instead.
    /// </summary>
    public object GetGlobal(string pName, object pDefaultValue)
    {
      object o = GetGlobal(pName);
      if (o == null)
      {
        o = pDefaultValue;
        SetGlobal(pName, o);
      }
      return o;
    }

    public void SaveSolutionAs(string pPath, string pSolutionName, bool pRenameToAvoidNameCollision)
    {
      string name = Path.Combine(pPath, pSolutionName);

      if (!pRenameToAvoidNameCollision)
      {
        // This will replace existing file if there is one.
        mSolution.SaveAs(name);
        return;
      }

      string tmp = name;
      int overage = 0;
      // File.Exists checks tmp + ".sln", so pSolutionName is expected without the extension. The
      // post-increment makes the first fallback end in 0: if Foo.sln is taken it tries Foo0, then
      // Foo1 if Foo0.sln is also taken.
      while (File.Exists(tmp + ".sln"))
      {
        tmp = name + overage++;
      }
      mSolution.SaveAs(tmp);
    }

    /// <summary>
    /// Looks only at the first selected item, since these COM collections are 1-based. A selected
    /// project is returned directly and a selected file or folder yields its containing project;
    /// anything else yields null.
    /// </summary>
    public Project SelectedProject
    {
      get
      {
        if (mDTE.SelectedItems.Count == 0)
          return null;

        SelectedItem selectedItem = mDTE.SelectedItems.Item(1);
        if (selectedItem == null)
          return null;

        if (selectedItem.Project != null)
          return selectedItem.Project;

        if (selectedItem.ProjectItem != null)
          return selectedItem.ProjectItem.ContainingProject;

        return null;
      }
    }

    public string SelectedProjectDirectory
    {
      get
      {
        string path = "";
        Project proj = this.SelectedProject;
        if (proj != null && !string.IsNullOrEmpty(proj.FileName))
        {
          path = Path.GetDirectoryName(proj.FileName);
        }

        return path;
      }
    }

    /// <summary>
    /// Compares file names case-insensitively against top-level projects only, without descending
    /// into solution folders as GetProject does. A project whose FileName access throws is skipped.
    /// </summary>
    public bool IsProjectInSolution(string pProjectFileName)
    {
      foreach (Project proj in mSolution.Projects)
      {
        try
        {
          if (String.Compare(pProjectFileName, proj.FileName, true) == 0)
            return true;
        }
        catch
        {
        }
      }
      return false;
    }

    /// <summary>
    /// If the folder exists, any project with the same name is first removed from the solution. The
    /// folder is then either wiped and the project created fresh, or the project is built in a
    /// temporary subfolder and moved in so other existing files stay. A missing folder goes
    /// straight to CreateNewProject.
    /// </summary>
    public Project CreateProject(string pPath, string pProjectName, DotNetLanguage pLanguage, bool pDeleteExistingProjectDir)
    {
      if (Directory.Exists(pPath))
      {
        Project proj = GetProjectByName(pProjectName);
        if (proj != null)
          RemoveProject(proj);

        if (pDeleteExistingProjectDir)
        {
          FileFns.DeleteDirectory(pPath);
          return CreateNewProject(pPath, pProjectName, pLanguage);
        }
        return AddNewProjectToExistingDir(pPath, pProjectName, pLanguage);
      }
      return CreateNewProject(pPath, pProjectName, pLanguage);
    }

    /// <summary>
    /// Returns the project already loaded under that exact file name, matched case-sensitively and
    /// including nested solution folders, instead of adding it twice.
    /// </summary>
    public Project AddProject(string pFileName)
    {
      Project proj = GetProjectByFileName(pFileName);
      if (proj == null)
        return mSolution.AddFromFile(pFileName);
      else
        return proj;
    }

    public void AddReference(Project pProject, Project pRefProject)
    {
      this.GetVSProject(pProject).References.AddProject(pRefProject);
    }

    /// <summary>
    /// Does nothing when a reference with the same exact, case-sensitive name is already present,
    /// so repeated calls add it only once.
    /// </summary>
    public void AddReference(Project pProject, string pReferenceName, bool specificVersion = true)
    {
      var vsProject = this.GetVSProject(pProject);
      if (this.GetReference(pProject, pReferenceName) != null) {
        return; // already exists
      }
      var reference = (Reference3) vsProject.References.Add(pReferenceName);
      // References whose name starts with "FensaFen." are always version-independent, whatever the
      // caller passed.
      if(reference.Name.StartsWith("FensaFen.")) { specificVersion = false; } 
      reference.SpecificVersion = specificVersion;
    }

    public VSLangProj.References GetReferences(Project pProject)
    {
      return GetVSProject(pProject).References;
    }

    /// <summary>
    /// Scans the references in order and returns the first whose Name equals the argument exactly,
    /// or null when none matches.
    /// </summary>
    public VSLangProj.Reference GetReference(Project pProject, string pReferenceName)
    {
      foreach (VSLangProj.Reference reference in GetReferences(pProject))
      {
        if (reference.Name == pReferenceName)
          return reference;
      }
      return null;
    }

    public void RemoveReference(Project pProject, string pReferenceName)
    {
      Reference reference = GetReference(pProject, pReferenceName);
      if (reference != null)
        reference.Remove();
    }

    public void RemoveProject(Project pProject)
    {
      mSolution.Remove(pProject);
    }

    public void AddWebReference(Project pProject, string pUrl, string pFolderName)
    {
      VSProject proj = GetVSProject(pProject);
      proj.AddWebReference(pUrl).Name = pFolderName;
    }

    /// <summary>
    /// Deletes every item in the project's web references folder whose name is not in pFolders,
    /// using the case-sensitive List.Contains. A project without that folder is left untouched.
    /// </summary>
    public void RemovedUnusedWebReferences(Project pProject, List<string> pFolders)
    {
      // example: RemovedUnusedWebReferences(proj, new List<string> { "bar", "baz" });

      ProjectItem webRefsFolder = GetVSProject(pProject).WebReferencesFolder;
      if (webRefsFolder == null)
        return;

      foreach (ProjectItem item in webRefsFolder.ProjectItems)
      {
        if (!pFolders.Contains(item.Name))
          item.Delete();
      }
    }

    /// <summary>
    /// Reports instead of deleting: each web reference folder not in pFolders maps to its
    /// "WebReference" property value. A null project or a missing web references folder gives an
    /// empty dictionary.
    /// </summary>
    public Dictionary<string, string> FindUnusedWebReferences(Project pProject, List<string> pFolders)
    {
      // example: FindUnusedWebReferences(proj, new List<string> { "bar", "baz" });

      Dictionary<string, string> unusedRefs = new Dictionary<string, string>();
      if (pProject == null)
        return unusedRefs;

      ProjectItem webRefsFolder = GetVSProject(pProject).WebReferencesFolder;
      if (webRefsFolder == null)
        return unusedRefs;

      foreach (ProjectItem item in webRefsFolder.ProjectItems)
      {
        if (!pFolders.Contains(item.Name))
          unusedRefs.Add(item.Name, item.Properties.Item("WebReference").Value.ToString());
      }

      return unusedRefs;
    }

    /// <summary>
    /// Returns an empty string for None, whereas GetLanguageSuffix throws for it.
    /// </summary>
    public static string GetProjectExtension(DotNetLanguage pLanguage)
    {
      if (pLanguage == DotNetLanguage.CSharp)
        return "csproj";

      if (pLanguage == DotNetLanguage.VB)
        return "vbproj";

      return string.Empty;
    }

    public static string GetLanguageSuffix(DotNetLanguage pLanguage)
    {
      if (pLanguage == DotNetLanguage.CSharp)
        return "cs";

      if (pLanguage == DotNetLanguage.VB)
        return "vb";

      throw new FensaFenException("Invalid DotNetLanguage specified for code generation");
    }

    /// <summary>
    /// Takes a file path, not a directory, and searches the file's folder, trying .csproj before
    /// .vbproj. It returns None when the path is empty or no project file is found.
    /// </summary>
    public static DotNetLanguage GetLanguageUsedInDirectory(string pFileName)
    {
      if (String.IsNullOrEmpty(pFileName))
        return DotNetLanguage.None;

      string projName = DTEHelper.FindProjectFileName(Path.GetDirectoryName(pFileName));
      if (String.IsNullOrEmpty(projName))
        return DotNetLanguage.None;

      return GetLanguageFromProjectFileName(projName);
    }

    /// <summary>
    /// The extension match ignores case, and any other extension falls back to Default, which is
    /// C#.
    /// </summary>
    public static DotNetLanguage GetLanguageFromProjectFileName(string pProjectFileName)
    {
      string ext = Path.GetExtension(pProjectFileName);
      if (String.Compare(ext, ".csproj", true) == 0)
        return DotNetLanguage.CSharp;
      if (String.Compare(ext, ".vbproj", true) == 0)
        return DotNetLanguage.VB;
      return DotNetLanguage.Default;
    }

    /// <summary>
    /// C# wins when a folder holds both kinds of project file, and the result is empty when neither
    /// is present.
    /// </summary>
    public static string FindProjectFileName(string pPath)
    {
      string proj = FindProjectFileName(pPath, DotNetLanguage.CSharp);
      if (proj.Length > 0)
        return proj;

      proj = FindProjectFileName(pPath, DotNetLanguage.VB);
      return proj;
    }

    /// <summary>
    /// Returns the first file Directory.GetFiles yields for a pattern such as "*.csproj", or an
    /// empty string.
    /// </summary>
    public static string FindProjectFileName(string pPath, DotNetLanguage pLanguage)
    {
      string ext = GetProjectExtension(pLanguage);
      string[] files = Directory.GetFiles(pPath, "*." + ext);
      if (files.Length == 0)
        return string.Empty;
      return files[0];
    }

    public bool ProjectExists(string pPath, DotNetLanguage pLanguage)
    {
      return (FindProjectFileName(pPath, pLanguage).Length > 0);
    }

    /// <summary>
    /// A bare file name is resolved against the project's folder: "Foo.cs" for
    /// C:\src\App\App.csproj becomes C:\src\App\Foo.cs. A name with any directory part is used as
    /// given, and a missing file raises FensaFenException before the IDE is called.
    /// </summary>
    public ProjectItem AddFileToProject(Project pProject, string pFileName)
    {
      string full;
      if (Path.GetDirectoryName(pFileName).Length > 0)
        full = pFileName;
      else
        full = Path.Combine(Path.GetDirectoryName(pProject.FileName), pFileName);
      if (!File.Exists(full))
        throw new FensaFen.Util.FensaFenException("File does not exist: '{0}'", full);
      return pProject.ProjectItems.AddFromFile(full);
    }

    /// <summary>
    /// Resolves the name the same way as AddFileToProject, using the containing project's folder,
    /// but adds the file beneath the given item.
    /// </summary>
    public ProjectItem AddFileToProjectItem(ProjectItem pProjectItem, string pFileName)
    {
      string full;
      if (Path.GetDirectoryName(pFileName).Length > 0)
        full = pFileName;
      else
        full = Path.Combine(Path.GetDirectoryName(pProjectItem.ContainingProject.FileName), pFileName);
      if (!File.Exists(full))
        throw new FensaFen.Util.FensaFenException("File does not exist: '{0}'", full);
      return pProjectItem.ProjectItems.AddFromFile(full);
    }

    /// <summary>
    /// Matches full paths when pFileName has a directory part and bare file names otherwise,
    /// case-sensitively, across top-level items and each of their files. At most one item is
    /// removed; because the break leaves only the inner loop, the last match enumerated is the one
    /// removed.
    /// </summary>
    public void RemoveFileFromProject(Project pProject, string pFileName)
    {
      bool includePath = (Path.GetDirectoryName(pFileName).Length > 0);

      ProjectItem pi = null;
      if (pProject.ProjectItems == null)
        return;
      foreach (ProjectItem curr in pProject.ProjectItems)
      {
        for (short i = 0; i < curr.FileCount; i++)
        {
          string name = curr.get_FileNames(i);
          if (!includePath)
            name = Path.GetFileName(name);
          if (name == pFileName)
          {
            pi = curr;
            break;
          }
        }
      }
      if (pi != null)
        pi.Remove();
    }

    public Projects GetProjects()
    {
      return mSolution.Projects;
    }

    /// <summary>
    /// Builds "Name: Value" lines for the first project in the solution only, returning on the
    /// first iteration. It gives an empty string when there are no projects or that project has no
    /// properties.
    /// </summary>
    public string GetProjectPropertyInfo()
    {
      foreach (Project proj in mSolution.Projects)
      {
        String s = "";
        if (proj.Properties == null)
          return string.Empty;
        foreach (Property prop in proj.Properties)
        {
          s += (prop.Name + ": " + prop.Value + "\n");
        }
        return s;
      }
      return string.Empty;
    }

    public Project GetProjectByName(string pName)
    {
      return GetProject(delegate(Project pProject) { return pProject.Name == pName; });
    }

    public Project GetProjectByFileName(string pFileName)
    {
      return GetProject(delegate(Project pProject) { return pProject.FileName == pFileName; });
    }

    /// <summary>
    /// Searches each top-level project and, through FindProjectInProject, any projects nested in
    /// solution folders. A project that throws during the search is skipped and the next one is
    /// tried.
    /// </summary>
    private Project GetProject(Predicate<Project> pPredicate)
    {
      foreach (Project proj in mSolution.Projects)
      {
        try
        {
          Project result = FindProjectInProject(proj, pPredicate);
          if (result != null)
            return result;
        }
        catch
        {
        }
      }
      return null;
    }

    /// <summary>
    /// Searches depth-first, testing a node before its children, so a matching outer project wins
    /// over a nested one with the same name.
    /// </summary>
    private Project FindProjectInProject(Project pProject, Predicate<Project> pPredicate)
    {
      // Check the top level project first
      if (pPredicate(pProject))
        return pProject;

      if (pProject.ProjectItems == null)
        return null;

      // check each of the subprojects
      foreach (ProjectItem item in pProject.ProjectItems)
      {
        if (item.SubProject != null)
        {
          Project result = FindProjectInProject(item.SubProject, pPredicate);
          if (result != null)
            return result;
        }
      }

      return null;
    }

    /// <summary>
    /// Checks only top-level projects, skips those without a Properties collection, and compares
    /// assembly names exactly.
    /// </summary>
    public Project GetProjectByAssemblyName(string pAssemblyName)
    {
      foreach (Project proj in mSolution.Projects)
      {
        if (proj.Properties == null)
          continue;
        if ((string)proj.Properties.Item("AssemblyName").Value == pAssemblyName)
          return proj;
      }
      return null;
    }

    public ProjectItem GetProjectItemByFileName(string pFileName)
    {
      return mSolution.FindProjectItem(pFileName);
    }

    /// <summary>
    /// Reads the AssemblyName property directly, so the project must expose a Properties
    /// collection.
    /// </summary>
    public static string GetAssemblyName(Project pProject)
    {
      return (string)pProject.Properties.Item("AssemblyName").Value;
    }

    public ToolBox GetToolBox()
    {
      return (ToolBox)mDTE.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox).Object;
    }

    /// <summary>
    /// Matches the tab name exactly and case-sensitively, returning null when it is absent.
    /// AddToolBoxTab relies on this to create each tab only once.
    /// </summary>
    public ToolBoxTab2 GetToolBoxTab(string pTabName)
    {
      foreach (ToolBoxTab2 tab in GetToolBox().ToolBoxTabs)
      {
        if (tab.Name == pTabName)
          return tab;
      }
      return null;
    }

    public ToolBoxTab2 AddToolBoxTab(string pTabName)
    {
      ToolBoxTab2 tab = GetToolBoxTab(pTabName);
      if (tab == null)
        tab = (ToolBoxTab2)GetToolBox().ToolBoxTabs.Add(pTabName);
      return tab;
    }

    public ToolBoxItem GetToolBoxItem(string pTabName, string pItemName)
    {
      ToolBoxTab2 tab = GetToolBoxTab(pTabName);
      if (tab == null)
        return null;

      foreach (ToolBoxItem item in tab.ToolBoxItems)
      {
        if (item.Name == pItemName)
          return item;
      }
      return null;
    }

    /// <summary>
    /// Returns an existing item with that name unchanged. Otherwise it creates the tab if needed,
    /// opens the Properties window, activates the tab and selects its first item before adding,
    /// then reads the result back by name.
    /// </summary>
    public ToolBoxItem AddToolBoxItem(string pTabName, string pItemName, string pAssemblyPath)
    {
      ToolBoxItem item = GetToolBoxItem(pTabName, pItemName);
      if (item != null)
        return item;

      ToolBoxTab2 tab = AddToolBoxTab(pTabName);

      // Make sure the properties window is visible
      mDTE.ExecuteCommand("View.PropertiesWindow", "");
      tab.Activate();
      tab.ToolBoxItems.Item(1).Select();
      item = tab.ToolBoxItems.Add(pItemName, pAssemblyPath, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);

      EnvDTE.ToolBoxItem itemFocus = tab.ToolBoxItems.Item(1);

      return GetToolBoxItem(pTabName, pItemName);
    }

    #region Private Methods

    /// <summary>
    /// Creates the project under pPath\OrmTemp, clearing that folder first, then moves it up into
    /// pPath, which already has content.
    /// </summary>
    private Project AddNewProjectToExistingDir(string pPath, string pProjectName, DotNetLanguage pLanguage)
    {
      string tempPath = Path.Combine(pPath, "OrmTemp");
      FileFns.DeleteDirectory(tempPath);

      Project proj = CreateNewProject(tempPath, pProjectName, pLanguage);
      proj = MoveNewProject(proj, pPath);
      return proj;
    }

    /// <summary>
    /// Accepts only C# and VB. The template's default Class1 file is removed from the new project,
    /// and the project is then saved.
    /// </summary>
    private Project CreateNewProject(string pPath, string pProjectName, DotNetLanguage pLanguage)
    {
      string template;
      string className;
      if (pLanguage == DotNetLanguage.CSharp)
      {
        template = @"CSharp";
        className = "Class1.cs";
      }
      else if (pLanguage == DotNetLanguage.VB)
      {
        template = @"VisualBasic";
        className = "Class1.vb";
      }
      else
        throw new FensaFen.Util.FensaFenException("Invalid DotNetLanguage for creating new project");

      String projTemplatePath = null;
      String projectTemplatePathPrefix = null;
      try
      {
        // A DTE.Version of "11.0" parses to 11, since the decimal point is allowed, and gives
        // "ClassLibrary.zip". "17.0" with LocaleID 1033 gives "Windows\1033\ClassLibrary.zip". Any
        // parse or lookup failure is rethrown as FensaFenException carrying the original message.
        if (int.Parse(this.DTE.Version, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) < 12)  //This is less than VS 2013.
          projectTemplatePathPrefix = "ClassLibrary";
        else
          projectTemplatePathPrefix = String.Format("Windows\\{0}\\ClassLibrary", this.DTE.LocaleID);

        projTemplatePath = mSolution.GetProjectTemplate(projectTemplatePathPrefix + ".zip", template);
      }
      catch(Exception e)
      {
        throw new FensaFen.Util.FensaFenException("Unable to locate project template: {0}", e.Message);
      }

      Project newProj = mSolution.AddFromTemplate(projTemplatePath, pPath, pProjectName, false);
      // The project is looked up again by name, including nested solution folders, and that result
      // is used from here on instead of AddFromTemplate's return value.
      newProj = GetProjectByName(pProjectName);
      RemoveFileFromProject(newProj, className);
      newProj.Save(null);
      return newProj;
    }

    /// <summary>
    /// Both paths are captured before RemoveProject, so they are read while the project is still
    /// loaded. Overwrite is on for both copies, so same-named files already in pDestPath are
    /// replaced.
    /// </summary>
    private Project MoveNewProject(Project aProject, string pDestPath)
    {
      // Remember old project file name
      string projFileName = Path.GetFileName(aProject.FileName);
      string oldPath = Path.GetDirectoryName(aProject.FileName);
      // Remove project from the solution (but it doesn't go away, sound like a bug to me)
      string newProjPath = Path.Combine(pDestPath, projFileName);
      string oldProjPath = aProject.FileName;
      this.RemoveProject(aProject);
      // Copy project file to new location
      File.Copy(oldProjPath, newProjPath, true);
      File.Delete(oldProjPath);
      // Copy remainder of files to new location
      FileFns.CopyDirectory(oldPath, pDestPath, true);
      FileFns.DeleteDirectory(oldPath);
      // Re-add project to solution
      return AddProject(newProjPath);
    }

    /// <summary>
    /// Throws for projects whose Object is not a VSLangProj VSProject, so the reference and web
    /// reference helpers work only on project types that expose one.
    /// </summary>
    public VSProject GetVSProject(Project aProject)
    {
      VSProject vsProject = aProject.Object as VSProject;
      if (vsProject == null)
        throw new Exception("DTE Error: Unable to locate a valid VSProject");

      return vsProject;
    }

    /// <summary>
    /// Walks the ROT one moniker at a time, compares each display name exactly with the requested
    /// id, and returns the first match's object. Any exception during the walk yields null, as does
    /// reaching the end without a match.
    /// </summary>
    [STAThread]
    private static object GetMSDEVFromGIT(string strProgID)
    {
      try
      {
        IRunningObjectTable ROT;
        GetRunningObjectTable(0, out ROT);

        IEnumMoniker monikerEnumerator;
        ROT.EnumRunning(out monikerEnumerator);
        monikerEnumerator.Reset();

        IntPtr pNumFetched = new IntPtr();
        IMoniker[] monikers = new IMoniker[1];
        while (monikerEnumerator.Next(1, monikers, pNumFetched) == 0)
        {
          //Check for MSDEV
          IBindCtx bindCtx;
          CreateBindCtx(0, out bindCtx);

          string strDisplayName;
          monikers[0].GetDisplayName(bindCtx, null, out strDisplayName);

          if (strDisplayName == strProgID)
          {
            object DTEOut;
            ROT.GetObject(monikers[0], out DTEOut);
            return DTEOut;
          }
        }
      }
      catch
      {
        return null;
      }

      return null;
    }
    #endregion
  }
}
