// Stand-in for the Visual Studio automation objects (EnvDTE): a project over its msbuild project file and folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EnvDTE;

namespace VisualStudio.ProjectFolder {

  /// <summary>
  /// A project read from (and written back to) its project file at each call, so that other writers of the file
  /// (msbuild item metadata) are seen at once. Items are the file items of the project file; an item with
  /// DependentUpon is nested under the item it names.
  /// </summary>
  public class FolderProject : AutomationObject {
    public static readonly XNamespace MsBuild = "http://schemas.microsoft.com/developer/msbuild/2003";
    private static readonly string[] ItemKinds = { "Compile", "None", "Content", "EmbeddedResource", "EntityDeploy", "Page" };
    private readonly FolderDte _dte;
    private readonly Dictionary<string, FolderProjectItem> _items = new Dictionary<string, FolderProjectItem>(StringComparer.OrdinalIgnoreCase);

    public FolderProject(FolderDte dte, string fileName) : base(typeof(Project)) {
      _dte = dte;
      FullName = Path.GetFullPath(fileName);
      ProjectItems = new FolderProjectItems(this, null);
    }

    public string FullName { get; private set; }
    public string FileName { get { return FullName; } }
    public string UniqueName { get { return FullName; } }
    public string Name { get { return Path.GetFileNameWithoutExtension(FullName); } }
    public string Directory { get { return Path.GetDirectoryName(FullName); } }
    public string Kind {
      get { return FullName.EndsWith(".vbproj", StringComparison.OrdinalIgnoreCase) ? "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" : "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"; }
    }
    public object DTE { get { return _dte.Proxy; } }
    public FolderProjectItems ProjectItems { get; private set; }
    public FolderProperties Properties { get { return new FolderProperties(GetProperty, null); } }
    public FolderCodeModel CodeModel { get { return new FolderCodeModel(Kind); } }
    /// <summary>No language-specific project object (VSLangProj).</summary>
    public object Object { get { return null; } }
    /// <summary>
    /// Does nothing here, since every change is written to the project file at once; in Visual
    /// Studio this call writes the project file.
    /// </summary>
    public void Save(string fileName) { }

    private object GetProperty(string name) {
      if (name == "FullPath") return Directory + Path.DirectorySeparatorChar;
      // a web project's properties (WebApplication.IISUrl, WebApplication.IsUsingIISExpress)
      if (name.StartsWith("WebApplication.")) {
        var webName = name == "WebApplication.IsUsingIISExpress" ? "UseIISExpress" : name.Substring("WebApplication.".Length);
        var web = Load().Descendants(MsBuild + webName).Select(e => e.Value).FirstOrDefault();
        return name == "WebApplication.IsUsingIISExpress" ? (object)string.Equals(web, "true", StringComparison.OrdinalIgnoreCase) : web;
      }
      var value = Load().Root.Elements(MsBuild + "PropertyGroup").Elements(MsBuild + name).Select(e => e.Value).FirstOrDefault();
      if (value == null && name == "TargetFrameworkMoniker") {
        value = ".NETFramework,Version=" + GetProperty("TargetFrameworkVersion");
      }
      return value;
    }

    internal XDocument Load() { return XDocument.Load(FullName); }

    internal void Store(XDocument doc) { doc.Save(FullName); }

    internal IEnumerable<FolderProjectItem> AllItems() {
      return ItemElements(Load()).Select(e => GetItem(e)).ToList();
    }

    /// <summary>The items directly under the given item (null: the project root).</summary>
    internal IList<FolderProjectItem> ChildrenOf(FolderProjectItem parent) {
      return ItemElements(Load())
        .Where(e => parent == null ? e.Element(MsBuild + "DependentUpon") == null
          : e.Element(MsBuild + "DependentUpon") != null && string.Equals(FullPath(e.Element(MsBuild + "DependentUpon").Value, Path.GetDirectoryName(FullPath(e))), parent.FullPath, StringComparison.OrdinalIgnoreCase))
        .Select(e => GetItem(e)).ToList();
    }

    internal FolderProjectItem AddItem(string fileName, FolderProjectItem parent) {
      var fullPath = Normalize(fileName);
      var doc = Load();
      if (!ItemElements(doc).Any(e => string.Equals(FullPath(e), fullPath, StringComparison.OrdinalIgnoreCase))) {
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        var kind = (ext == ".cs" || ext == ".vb") ? "Compile" : "None";
        var element = new XElement(MsBuild + kind, new XAttribute("Include", RelativePath(fullPath)));
        if (parent != null) element.Add(new XElement(MsBuild + "DependentUpon", Path.GetFileName(parent.FullPath)));
        var group = doc.Root.Elements(MsBuild + "ItemGroup").FirstOrDefault(g => g.Elements().Any(e => ItemKinds.Contains(e.Name.LocalName)));
        if (group == null) doc.Root.Add(group = new XElement(MsBuild + "ItemGroup"));
        group.Add(element);
        Store(doc);
      }
      return GetItem(fullPath);
    }

    internal void RemoveItem(FolderProjectItem item) {
      var doc = Load();
      ItemElements(doc).Where(e => string.Equals(FullPath(e), item.FullPath, StringComparison.OrdinalIgnoreCase)).ToList().ForEach(e => e.Remove());
      Store(doc);
    }

    internal XElement FindElement(XDocument doc, FolderProjectItem item) {
      return ItemElements(doc).FirstOrDefault(e => string.Equals(FullPath(e), item.FullPath, StringComparison.OrdinalIgnoreCase));
    }

    private IEnumerable<XElement> ItemElements(XDocument doc) {
      return doc.Root.Elements(MsBuild + "ItemGroup").Elements().Where(e => ItemKinds.Contains(e.Name.LocalName) && e.Attribute("Include") != null);
    }

    private FolderProjectItem GetItem(XElement element) { return GetItem(FullPath(element)); }

    private FolderProjectItem GetItem(string fullPath) {
      FolderProjectItem item;
      if (!_items.TryGetValue(fullPath, out item)) _items[fullPath] = item = new FolderProjectItem(this, fullPath);
      return item;
    }

    private string FullPath(XElement element) { return FullPath(element.Attribute("Include").Value, Directory); }

    private static string FullPath(string include, string directory) {
      return Path.GetFullPath(Path.Combine(directory, include.Replace('\\', Path.DirectorySeparatorChar)));
    }

    /// <summary>The full path of a file name as the IDE takes it: either separator.</summary>
    internal static string Normalize(string fileName) {
      return Path.GetFullPath(fileName.Replace('\\', Path.DirectorySeparatorChar));
    }

    private string RelativePath(string fullPath) {
      return fullPath.StartsWith(Directory + Path.DirectorySeparatorChar) ? fullPath.Substring(Directory.Length + 1).Replace(Path.DirectorySeparatorChar, '\\') : fullPath;
    }
  }

  public class FolderProjectItems : AutomationObject {
    private readonly FolderProject _project;
    private readonly FolderProjectItem _parent;
    public FolderProjectItems(FolderProject project, FolderProjectItem parent) : base(typeof(ProjectItems)) { _project = project; _parent = parent; }
    public object Parent { get { return _parent != null ? _parent.Proxy : _project.Proxy; } }
    public FolderProject ContainingProject { get { return _project; } }
    public int Count { get { return _project.ChildrenOf(_parent).Count; } }
    public IEnumerator GetEnumerator() { return _project.ChildrenOf(_parent).Select(i => i.Proxy).ToList().GetEnumerator(); }
    public FolderProjectItem Item(object index) {
      var items = _project.ChildrenOf(_parent);
      var item = index is int ? items.ElementAtOrDefault((int)index - 1) : items.FirstOrDefault(i => string.Equals(i.Name, (string)index, StringComparison.OrdinalIgnoreCase));
      if (item == null) throw new ArgumentException("No project item " + index);
      return item;
    }
    public FolderProjectItem AddFromFile(string fileName) { return _project.AddItem(fileName, _parent); }
    /// <summary>Copies the file into the folder of this collection and adds it.</summary>
    public FolderProjectItem AddFromFileCopy(string fileName) {
      var dest = Path.Combine(_parent != null ? Path.GetDirectoryName(_parent.FullPath) : _project.Directory, Path.GetFileName(fileName));
      File.Copy(fileName, dest, true);
      return _project.AddItem(dest, _parent);
    }
  }

  public class FolderProjectItem : AutomationObject {
    private readonly FolderProject _project;
    public FolderProjectItem(FolderProject project, string fullPath) : base(typeof(ProjectItem)) {
      _project = project;
      FullPath = fullPath;
    }
    public string FullPath { get; private set; }
    public string Name { get { return Path.GetFileName(FullPath); } }
    public short FileCount { get { return 1; } }
    public string get_FileNames(short index) { return FullPath; }
    public string Kind { get { return "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}"; } }
    public object DTE { get { return _project.DTE; } }
    public FolderProject ContainingProject { get { return _project; } }
    public FolderProjectItems ProjectItems { get { return new FolderProjectItems(_project, this); } }
    public FolderProjectItems Collection {
      get {
        var parent = _project.AllItems().FirstOrDefault(i => i.ProjectItemsContain(this));
        return parent != null ? parent.ProjectItems : _project.ProjectItems;
      }
    }
    public FolderProperties Properties { get { return new FolderProperties(GetProperty, SetProperty); } }
    /// <summary>Not open in an editor.</summary>
    public object Document { get { return null; } }
    /// <summary>
    /// Always null in this stub; Visual Studio gives a FileCodeModel for a code file.
    /// </summary>
    public object FileCodeModel { get { return null; } }
    public void Remove() { _project.RemoveItem(this); }
    public void Delete() {
      _project.RemoveItem(this);
      if (File.Exists(FullPath)) File.Delete(FullPath);
    }

    internal bool ProjectItemsContain(FolderProjectItem item) { return _project.ChildrenOf(this).Contains(item); }

    private object GetProperty(string name) {
      if (name == "FullPath" || name == "LocalPath") return FullPath;
      if (name == "FileName") return Name;
      // the custom tool of an item is its Generator metadata
      if (name == "CustomTool") name = "Generator";
      var element = _project.FindElement(_project.Load(), this);
      if (name == "BuildAction") return BuildActions.IndexOf(element.Name.LocalName);
      var value = element.Element(FolderProject.MsBuild + name);
      return value == null ? string.Empty : value.Value;
    }

    private void SetProperty(string name, object value) {
      var doc = _project.Load();
      var element = _project.FindElement(doc, this);
      if (name == "CustomTool") name = "Generator";
      if (name == "BuildAction") {
        element.Name = FolderProject.MsBuild + BuildActions[Convert.ToInt32(value)];
      } else {
        element.SetElementValue(FolderProject.MsBuild + name, value == null ? null : value.ToString());
      }
      _project.Store(doc);
    }

    /// <summary>Item kinds in the order of the prjBuildAction values.</summary>
    private static readonly List<string> BuildActions = new List<string> { "None", "Compile", "Content", "EmbeddedResource" };
  }

  /// <summary>A property bag answered by the owner's getter (and setter).</summary>
  public class FolderProperties : AutomationObject {
    private readonly Func<string, object> _get;
    private readonly Action<string, object> _set;
    public FolderProperties(Func<string, object> get, Action<string, object> set) : base(typeof(Properties)) { _get = get; _set = set; }
    /// <summary>
    /// Any name is taken here and nothing is checked until Value is used; Visual Studio throws at
    /// Item for a property the object does not have.
    /// </summary>
    public FolderProperty Item(object name) { return new FolderProperty((string)name, _get, _set); }
  }

  public class FolderProperty : AutomationObject {
    private readonly Func<string, object> _get;
    private readonly Action<string, object> _set;
    public FolderProperty(string name, Func<string, object> get, Action<string, object> set) : base(typeof(Property)) { Name = name; _get = get; _set = set; }
    public string Name { get; private set; }
    public object Value {
      get { return _get(Name); }
      set {
        if (_set == null) throw new InvalidOperationException("Property " + Name + " is read-only here");
        _set(Name, value);
      }
    }
  }

  /// <summary>A code model with no code elements.</summary>
  public class FolderCodeModel : AutomationObject {
    public FolderCodeModel(string projectKind) : base(typeof(CodeModel)) {
      Language = projectKind == "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}" ? CodeModelLanguageConstants.vsCMLanguageVB : CodeModelLanguageConstants.vsCMLanguageCSharp;
    }
    public string Language { get; private set; }
    public FolderCodeElements CodeElements { get { return new FolderCodeElements(); } }
  }

  public class FolderCodeElements : AutomationObject {
    public FolderCodeElements() : base(typeof(CodeElements)) { }
    public int Count { get { return 0; } }
    public IEnumerator GetEnumerator() { return new object[0].GetEnumerator(); }
  }
}
