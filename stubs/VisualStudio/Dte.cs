// Stand-in for Visual Studio's automation model (DTE2 and its solution, projects, project items, properties,
// references and globals), kept as plain files in a solution folder: a .sln listing the projects and a .csproj
// per project listing its items (with their CustomToolNamespace and DependentUpon) and references. Only the
// members the Object Mapper and its DTE helper call are written here; the rest are in Dte.NotCalled.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using VSLangProj;
using VSLangProj80;

namespace VisualStudio.StandIn {

  /// <summary>The automation root: the open solution, globals and the selection (empty, or one project).</summary>
  public partial class Dte {
    public Dte() {
      mSolution = new VsSolution(this);
      if (msCurrent == null) msCurrent = this;
    }
    private readonly VsSolution mSolution;
    private readonly VsGlobals mGlobals = new VsGlobals();

    public Solution Solution { get { return mSolution; } }
    public Globals Globals { get { return mGlobals; } }
    public SelectedItems SelectedItems { get { return mSelectedProject == null ? new VsSelectedItems() : (SelectedItems)new VsProjectSelection(this, mSelectedProject); } }
    /// <summary>
    /// Fixed here; Visual Studio reports the version of the running IDE.
    /// </summary>
    public string Version { get { return "17.0"; } }
    /// <summary>
    /// Fixed here; Visual Studio reports the locale of the running IDE.
    /// </summary>
    public int LocaleID { get { return 1033; } }

    internal static Exception NotCalled() {
      return new NotSupportedException("Not part of the Visual Studio stand-in.");
    }
  }

  /// <summary>Variables kept for the session, with their persistence flags.</summary>
  public partial class VsGlobals {
    private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();
    private readonly HashSet<string> mPersisted = new HashSet<string>();
    public object this[string VariableName] {
      get { object value; return mValues.TryGetValue(VariableName, out value) ? value : null; }
      set { mValues[VariableName] = value; }
    }
    public bool get_VariableExists(string Name) { return mValues.ContainsKey(Name); }
    public bool get_VariablePersists(string VariableName) { return mPersisted.Contains(VariableName); }
    public void set_VariablePersists(string VariableName, bool value) { if (value) mPersisted.Add(VariableName); else mPersisted.Remove(VariableName); }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsSelectedItems {
    public int Count { get { return 0; } }
    public SelectedItem Item(object index) { return null; }
    public IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  /// <summary>The solution: a .sln file listing its projects.</summary>
  public partial class VsSolution {
    internal VsSolution(Dte pDte) { mDte = pDte; mProjects = new VsProjects(this); }
    private readonly Dte mDte;
    private readonly VsProjects mProjects;
    internal readonly List<VsProject> ProjectList = new List<VsProject>();
    private string mFileName = string.Empty;

    public string FileName { get { return mFileName; } }
    public Projects Projects { get { return mProjects; } }
    public int Count { get { return ProjectList.Count; } }
    public Project Item(object index) { return mProjects.Item(index); }
    public IEnumerator GetEnumerator() { return ProjectList.GetEnumerator(); }

    public void Open(string FileName) {
      Close(false);
      string dir = Path.GetDirectoryName(Path.GetFullPath(FileName));
      foreach (Match m in Regex.Matches(File.ReadAllText(FileName), "^Project\\(\"[^\"]*\"\\) = \"[^\"]*\", \"([^\"]*)\"", RegexOptions.Multiline)) {
        ProjectList.Add(VsProject.Load(this, Path.Combine(dir, m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar))));
      }
      mFileName = Path.GetFullPath(FileName);
    }

    public void Close(bool SaveFirst) {
      if (SaveFirst && mFileName.Length > 0) SaveAs(mFileName);
      ProjectList.Clear();
      mFileName = string.Empty;
    }

    /// <summary>Writes the solution file (".sln" added when missing) and keeps it as the solution's file.</summary>
    public void SaveAs(string FileName) {
      string name = FileName.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) ? FileName : FileName + ".sln";
      name = Path.GetFullPath(name);
      string dir = Path.GetDirectoryName(name);
      var sb = new StringBuilder();
      sb.AppendLine("Microsoft Visual Studio Solution File, Format Version 12.00");
      foreach (VsProject project in ProjectList) {
        sb.AppendFormat("Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{0}\", \"{1}\", \"{{{2}}}\"", project.Name,
          RelativePath(dir, project.FileName).Replace('/', '\\'), project.Guid.ToString().ToUpperInvariant()).AppendLine();
        sb.AppendLine("EndProject");
      }
      File.WriteAllText(name, sb.ToString());
      mFileName = name;
    }

    /// <summary>
    /// Exclusive is ignored: the project always joins the open solution, whereas Visual Studio
    /// closes the current solution first when it is true.
    /// </summary>
    public Project AddFromFile(string FileName, bool Exclusive = false) {
      var project = VsProject.Load(this, Path.GetFullPath(FileName));
      ProjectList.Add(project);
      return project;
    }

    /// <summary>The project templates are the class library of each language: a project with its Class1 file.</summary>
    public string GetProjectTemplate(string TemplateName, string Language) {
      if (!TemplateName.EndsWith("ClassLibrary.zip") || (Language != "CSharp" && Language != "VisualBasic"))
        throw new ArgumentException("No such project template: " + TemplateName + " (" + Language + ")");
      return "ClassLibrary|" + Language;
    }

    /// <summary>
    /// Exclusive is ignored here too, unlike Visual Studio, where true closes the current solution
    /// first.
    /// </summary>
    public Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive) {
      bool vb = FileName.EndsWith("|VisualBasic");
      Directory.CreateDirectory(Destination);
      string classFile = Path.Combine(Destination, vb ? "Class1.vb" : "Class1.cs");
      File.WriteAllText(classFile, vb ? "Public Class Class1\nEnd Class\n" : "public class Class1 {\n}\n");
      var project = new VsProject(this, Path.Combine(Path.GetFullPath(Destination), ProjectName + (vb ? ".vbproj" : ".csproj")));
      project.ProjectItemsList.AddFromFile(classFile);
      project.Save(null);
      ProjectList.Add(project);
      return project;
    }

    public void Remove(Project proj) { ProjectList.Remove((VsProject)proj); }

    public ProjectItem FindProjectItem(string FileName) {
      string full = Path.GetFullPath(FileName);
      return ProjectList.SelectMany(p => p.AllItems()).FirstOrDefault(i => String.Equals(i.FullPath, full, StringComparison.OrdinalIgnoreCase));
    }

    public DTE DTE { get { return mDte; } }
    public DTE Parent { get { return mDte; } }

    internal static string RelativePath(string pFromDir, string pPath) {
      var from = new Uri(Path.GetFullPath(pFromDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
      return Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(Path.GetFullPath(pPath))).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsProjects {
    internal VsProjects(VsSolution pSolution) { mSolution = pSolution; }
    private readonly VsSolution mSolution;
    public int Count { get { return mSolution.ProjectList.Count; } }
    public Project Item(object index) {
      if (index is int) return mSolution.ProjectList[(int)index - 1];
      // A name that matches no project gives null in this stub, unlike Visual Studio, which
      // throws.
      return mSolution.ProjectList.FirstOrDefault(p => p.Name == (string)index);
    }
    public IEnumerator GetEnumerator() { return mSolution.ProjectList.ToList().GetEnumerator(); }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  /// <summary>A project: a .csproj (or .vbproj) file listing its items and references.</summary>
  public partial class VsProject {
    internal VsProject(VsSolution pSolution, string pFileName) {
      mSolution = pSolution;
      mFileName = pFileName;
      mName = Path.GetFileNameWithoutExtension(pFileName);
      ProjectItemsList = new VsProjectItems(this, null);
      mVsProject = new VsVSProject(this);
      Guid = System.Guid.NewGuid();
    }
    private readonly VsSolution mSolution;
    private string mFileName;
    private string mName;
    private readonly VsVSProject mVsProject;
    internal readonly VsProjectItems ProjectItemsList;
    internal readonly System.Guid Guid;

    public string Name { get { return mName; } set { mName = value; } }
    public string FileName { get { return mFileName; } }
    public string FullName { get { return mFileName; } }
    public string UniqueName { get { return mFileName; } }
    public ProjectItems ProjectItems { get { return ProjectItemsList; } }
    public object Object { get { return mVsProject; } }
    public DTE DTE { get { return mSolution.DTE; } }
    internal VsSolution SolutionObject { get { return mSolution; } }
    internal string Directory { get { return Path.GetDirectoryName(mFileName); } }

    public EnvDTE.Properties Properties {
      get {
        return new VsProperties(
          new VsProperty("AssemblyName", () => mName, null),
          new VsProperty("RootNamespace", () => mName, null),
          new VsProperty("FullPath", () => Directory + Path.DirectorySeparatorChar, null));
      }
    }

    internal IEnumerable<VsProjectItem> AllItems() {
      return ProjectItemsList.List.SelectMany(i => new[] { i }.Concat(i.Children.List));
    }

    /// <summary>Writes the project file: its items (nested ones DependentUpon their parent) and references.</summary>
    public void Save(string FileName = null) {
      if (!string.IsNullOrEmpty(FileName)) mFileName = Path.GetFullPath(FileName);
      XNamespace ns = "";
      var items = new XElement("ItemGroup");
      foreach (VsProjectItem item in AllItems()) {
        var element = new XElement(item.BuildAction == prjBuildAction.prjBuildActionCompile ? "Compile"
          : item.BuildAction == prjBuildAction.prjBuildActionEmbeddedResource ? "EmbeddedResource" : "None",
          new XAttribute("Include", VsSolution.RelativePath(Directory, item.FullPath)));
        if (item.ParentItem != null) element.Add(new XElement("DependentUpon", Path.GetFileName(item.ParentItem.FullPath)));
        if (!string.IsNullOrEmpty(item.CustomToolNamespace)) element.Add(new XElement("CustomToolNamespace", item.CustomToolNamespace));
        items.Add(element);
      }
      foreach (VsReference reference in mVsProject.ReferenceList.List) {
        string projectPath = reference.SourceProjectObject != null ? reference.SourceProjectObject.FileName : reference.ProjectFileName;
        if (projectPath != null) {
          items.Add(new XElement("ProjectReference", new XAttribute("Include", VsSolution.RelativePath(Directory, projectPath))));
        } else {
          items.Add(new XElement("Reference", new XAttribute("Include", reference.Name),
            new XElement("SpecificVersion", reference.SpecificVersion ? "True" : "False")));
        }
      }
      var doc = new XElement("Project", new XAttribute("Sdk", "Microsoft.NET.Sdk"),
        new XElement("PropertyGroup",
          new XElement("TargetFramework", "net48"),
          new XElement("AssemblyName", mName),
          new XElement("RootNamespace", mName),
          new XElement("EnableDefaultItems", "false")),
        items);
      File.WriteAllText(mFileName, doc.ToString() + Environment.NewLine);
    }

    /// <summary>Reads a project file written as above (or any with Compile/None/Reference items).</summary>
    internal static VsProject Load(VsSolution pSolution, string pFileName) {
      var project = new VsProject(pSolution, pFileName);
      var doc = XElement.Load(pFileName);
      var name = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "AssemblyName");
      if (name != null) project.mName = name.Value;
      var parents = new List<Tuple<VsProjectItem, string>>();
      foreach (var element in doc.Descendants().Where(e => e.Name.LocalName == "Compile" || e.Name.LocalName == "None"
          || e.Name.LocalName == "Content" || e.Name.LocalName == "EmbeddedResource")) {
        var item = new VsProjectItem(project, Path.GetFullPath(Path.Combine(project.Directory, ((string)element.Attribute("Include")).Replace('\\', Path.DirectorySeparatorChar))));
        item.BuildAction = element.Name.LocalName == "Compile" ? prjBuildAction.prjBuildActionCompile
          : element.Name.LocalName == "EmbeddedResource" ? prjBuildAction.prjBuildActionEmbeddedResource
          : element.Name.LocalName == "Content" ? prjBuildAction.prjBuildActionContent : prjBuildAction.prjBuildActionNone;
        var tool = element.Elements().FirstOrDefault(e => e.Name.LocalName == "CustomToolNamespace");
        if (tool != null) item.CustomToolNamespace = tool.Value;
        var dependent = element.Elements().FirstOrDefault(e => e.Name.LocalName == "DependentUpon");
        parents.Add(Tuple.Create(item, dependent == null ? null : dependent.Value));
      }
      foreach (var pair in parents.Where(p => p.Item2 == null)) project.ProjectItemsList.List.Add(pair.Item1);
      foreach (var pair in parents.Where(p => p.Item2 != null)) {
        var parent = project.ProjectItemsList.List.FirstOrDefault(i => Path.GetFileName(i.FullPath) == pair.Item2);
        if (parent == null) project.ProjectItemsList.List.Add(pair.Item1);
        else { pair.Item1.ParentItem = parent; parent.Children.List.Add(pair.Item1); }
      }
      foreach (var element in doc.Descendants().Where(e => e.Name.LocalName == "Reference")) {
        var specific = element.Elements().FirstOrDefault(e => e.Name.LocalName == "SpecificVersion");
        project.mVsProject.ReferenceList.List.Add(new VsReference((string)element.Attribute("Include"), null)
          { SpecificVersion = specific == null || specific.Value != "False" });
      }
      foreach (var element in doc.Descendants().Where(e => e.Name.LocalName == "ProjectReference")) {
        string path = Path.GetFullPath(Path.Combine(project.Directory, ((string)element.Attribute("Include")).Replace('\\', Path.DirectorySeparatorChar)));
        project.mVsProject.ReferenceList.List.Add(new VsReference(Path.GetFileNameWithoutExtension(path), null) { ProjectFileName = path });
      }
      return project;
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  /// <summary>The items of a project, or the items nested under an item.</summary>
  public partial class VsProjectItems {
    internal VsProjectItems(VsProject pProject, VsProjectItem pParent) { mProject = pProject; mParent = pParent; }
    private readonly VsProject mProject;
    private readonly VsProjectItem mParent;
    internal readonly List<VsProjectItem> List = new List<VsProjectItem>();

    public int Count { get { return List.Count; } }
    public Project ContainingProject { get { return mProject; } }
    public object Parent { get { return (object)mParent ?? mProject; } }
    public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }
    public ProjectItem Item(object index) {
      if (index is int) return List[(int)index - 1];
      // A name that matches no item gives null in this stub, unlike Visual Studio, which throws.
      return List.FirstOrDefault(i => i.Name == (string)index);
    }

    /// <summary>Adds the file once: an item of the same file already in the project is returned instead.</summary>
    public ProjectItem AddFromFile(string FileName) {
      string full = Path.GetFullPath(FileName);
      var existing = mProject.AllItems().FirstOrDefault(i => String.Equals(i.FullPath, full, StringComparison.OrdinalIgnoreCase));
      if (existing != null) return existing;
      var item = new VsProjectItem(mProject, full) { ParentItem = mParent };
      item.BuildAction = full.EndsWith(".cs") || full.EndsWith(".vb") ? prjBuildAction.prjBuildActionCompile : prjBuildAction.prjBuildActionNone;
      List.Add(item);
      return item;
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsProjectItem {
    internal VsProjectItem(VsProject pProject, string pFullPath) {
      mProject = pProject;
      FullPath = pFullPath;
      Children = new VsProjectItems(pProject, this);
    }
    private readonly VsProject mProject;
    internal readonly string FullPath;
    internal readonly VsProjectItems Children;
    internal VsProjectItem ParentItem;
    internal string CustomToolNamespace;
    internal prjBuildAction BuildAction;

    /// <summary>
    /// Setting Name throws in this stub; in Visual Studio it renames the item and its file.
    /// </summary>
    public string Name { get { return Path.GetFileName(FullPath); } set { throw NotCalled(); } }
    public short FileCount { get { return 1; } }
    public string get_FileNames(short index) { return FullPath; }
    public ProjectItems ProjectItems { get { return Children; } }
    public ProjectItems Collection { get { return ParentItem == null ? mProject.ProjectItemsList : ParentItem.Children; } }
    public Project ContainingProject { get { return mProject; } }
    public Project SubProject { get { return null; } }
    public EnvDTE.Properties Properties {
      get {
        return new VsProperties(
          new VsProperty("CustomToolNamespace", () => CustomToolNamespace ?? string.Empty, v => CustomToolNamespace = (string)v),
          new VsProperty("BuildAction", () => BuildAction, v => BuildAction = (prjBuildAction)Convert.ToInt32(v)),
          new VsProperty("FullPath", () => FullPath, null));
      }
    }

    /// <summary>Takes the item (and the items under it) out of the project; the file stays.</summary>
    public void Remove() {
      ((VsProjectItems)Collection).List.Remove(this);
    }

    /// <summary>Takes the item out of the project and deletes its file.</summary>
    public void Delete() {
      Remove();
      if (File.Exists(FullPath)) File.Delete(FullPath);
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsProperties {
    internal VsProperties(params VsProperty[] pProperties) { mProperties = pProperties; }
    private readonly VsProperty[] mProperties;
    public int Count { get { return mProperties.Length; } }
    public IEnumerator GetEnumerator() { return mProperties.GetEnumerator(); }
    public Property Item(object index) {
      if (index is int) return mProperties[(int)index - 1];
      var property = mProperties.FirstOrDefault(p => p.Name == (string)index);
      if (property == null) throw new ArgumentException("No property " + index);
      return property;
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsProperty {
    internal VsProperty(string pName, Func<object> pGet, Action<object> pSet) { mName = pName; mGet = pGet; mSet = pSet; }
    private readonly string mName;
    private readonly Func<object> mGet;
    private readonly Action<object> mSet;
    public string Name { get { return mName; } }
    public object Value {
      get { return mGet(); }
      set { if (mSet == null) throw new InvalidOperationException(mName + " is read-only"); mSet(value); }
    }
    public void let_Value(object lppvReturn) { Value = lppvReturn; }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  /// <summary>The language-project side of a project: its references.</summary>
  public partial class VsVSProject {
    internal VsVSProject(VsProject pProject) { mProject = pProject; ReferenceList = new VsReferences(pProject); }
    private readonly VsProject mProject;
    internal readonly VsReferences ReferenceList;
    public References References { get { return ReferenceList; } }
    public Project Project { get { return mProject; } }
    public ProjectItem WebReferencesFolder { get { return null; } }
    /// <summary>
    /// Always throws in this stub; Visual Studio adds the web reference to the project.
    /// </summary>
    public ProjectItem AddWebReference(string bstrUrl) { throw new NotSupportedException("Web references are not part of the Visual Studio stand-in."); }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsReferences {
    internal VsReferences(VsProject pProject) { mProject = pProject; }
    private readonly VsProject mProject;
    internal readonly List<VsReference> List = new List<VsReference>();
    public int Count { get { return List.Count; } }
    public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }
    public Reference Item(object index) {
      if (index is int) return List[(int)index - 1];
      return List.FirstOrDefault(r => r.Name == (string)index);
    }
    /// <summary>A reference by assembly name (or path: its file name without extension).</summary>
    public Reference Add(string bstrPath) {
      string name = bstrPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(bstrPath) : bstrPath;
      var existing = List.FirstOrDefault(r => r.Name == name);
      if (existing != null) return existing;
      var reference = new VsReference(name, null) { SpecificVersion = true };
      List.Add(reference);
      return reference;
    }
    public Reference AddProject(Project pProject) {
      var existing = List.FirstOrDefault(r => r.SourceProjectObject == pProject);
      if (existing != null) return existing;
      var reference = new VsReference(pProject.Name, (VsProject)pProject);
      List.Add(reference);
      return reference;
    }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }

  public partial class VsReference {
    internal VsReference(string pName, VsProject pSourceProject) { mName = pName; mSourceProject = pSourceProject; }
    private readonly string mName;
    private readonly VsProject mSourceProject;
    internal string ProjectFileName;
    internal VsProject SourceProjectObject { get { return mSourceProject; } }
    public string Name { get { return mName; } }
    public string Path { get { return mSourceProject != null ? mSourceProject.FileName : ProjectFileName ?? mName; } }
    public Project SourceProject { get { return mSourceProject; } }
    public bool SpecificVersion { get; set; }
    private static Exception NotCalled() { return Dte.NotCalled(); }
  }
}
