// Stand-in for the Visual Studio automation objects (EnvDTE): the IDE, its solution and its windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EnvDTE;
using EnvDTE80;

namespace VisualStudio.ProjectFolder {

  /// <summary>The IDE (DTE/DTE2) over the projects given on disk.</summary>
  public class FolderDte : AutomationObject {
    public FolderDte(string solutionFileName, params string[] projectFileNames) : base(typeof(DTE2), typeof(DTE), typeof(_DTE)) {
      Solution = new FolderSolution(this, solutionFileName);
      foreach (var p in projectFileNames) Solution.AddProject(p);
      Debugger = new FolderDebugger();
      ToolWindows = new FolderToolWindows();
      GlobalValues = new Dictionary<string, object>();
    }
    internal Dictionary<string, object> GlobalValues { get; private set; }
    public FolderGlobals Globals { get { return new FolderGlobals(GlobalValues); } }
    public FolderSolution Solution { get; private set; }
    public FolderDebugger Debugger { get; private set; }
    public FolderToolWindows ToolWindows { get; private set; }
    /// <summary>No source control.</summary>
    public object SourceControl { get { return null; } }
    /// <summary>
    /// Fixed value here; the real DTE.Version reports the version of the running IDE.
    /// </summary>
    public string Version { get { return "17.0"; } }
    public string Name { get { return "Microsoft Visual Studio"; } }
    /// <summary>All text written to the output window panes.</summary>
    public string OutputText { get { return ToolWindows.OutputWindow.Text.ToString(); } }
  }

  public class FolderSolution : AutomationObject {
    private readonly FolderDte _dte;
    private readonly List<FolderProject> _projects = new List<FolderProject>();
    public FolderSolution(FolderDte dte, string fileName) : base(typeof(Solution2), typeof(Solution), typeof(_Solution)) {
      _dte = dte;
      FileName = Path.GetFullPath(fileName);
    }
    public string FileName { get; private set; }
    public string FullName { get { return FileName; } }
    public object DTE { get { return _dte.Proxy; } }
    public FolderProjects Projects { get { return new FolderProjects(_projects); } }
    public int Count { get { return _projects.Count; } }
    public FolderProject AddProject(string projectFileName) {
      var project = new FolderProject(_dte, projectFileName);
      _projects.Add(project);
      return project;
    }
    /// <summary>Folder of the installed project templates: one folder per template, named as its .zip.</summary>
    public string TemplatesFolder { get; set; }

    /// <summary>The template of that (.zip) name, in any template group folder, e.g. @"Group\Web.zip".</summary>
    public string GetProjectTemplate(string templateName, string language) {
      // The language argument is ignored here, while Visual Studio uses it to choose among
      // language template folders.
      var dir = Path.Combine(TemplatesFolder, Path.GetFileNameWithoutExtension(templateName.Replace('\\', '/').Split('/').Last()));
      if (!System.IO.Directory.Exists(dir)) throw new FileNotFoundException("No project template " + templateName, dir);
      return dir;
    }

    /// <summary>
    /// Creates the project of a template ("templateDir|$name$=value|...") in the destination folder: its files
    /// are copied with $safeprojectname$ and the given parameters replaced, then the project is added.
    /// </summary>
    public object AddFromTemplate(string fileName, string destination, string projectName, bool exclusive) {
      // The exclusive flag is ignored here; in Visual Studio true closes the open solution before
      // adding the project.
      var parts = fileName.Split('|');
      var replacements = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
      replacements["$safeprojectname$"] = projectName;
      Func<string, string> replace = text => replacements.Aggregate(text, (t, r) => t.Replace(r.Key, r.Value));
      System.IO.Directory.CreateDirectory(destination);
      string projectFile = null;
      foreach (var file in System.IO.Directory.GetFiles(parts[0])) {
        var dest = Path.Combine(destination, replace(Path.GetFileName(file)));
        File.WriteAllText(dest, replace(File.ReadAllText(file)));
        if (dest.EndsWith("proj")) projectFile = dest;
      }
      AddProject(projectFile);
      return null;
    }

    public FolderProjectItem FindProjectItem(string fileName) {
      return _projects.SelectMany(p => p.AllItems()).FirstOrDefault(i => string.Equals(i.FullPath, FolderProject.Normalize(fileName), StringComparison.OrdinalIgnoreCase));
    }
  }

  public class FolderProjects : AutomationObject {
    private readonly List<FolderProject> _projects;
    public FolderProjects(List<FolderProject> projects) : base(typeof(Projects)) { _projects = projects; }
    public int Count { get { return _projects.Count; } }
    public FolderProject Item(object index) {
      return index is int ? _projects[(int)index - 1] : _projects.First(p => p.Name == (string)index);
    }
    public IEnumerator GetEnumerator() { return _projects.Select(p => p.Proxy).ToList().GetEnumerator(); }
  }

  /// <summary>Solution variables: the indexer is the variable's value.</summary>
  public class FolderGlobals : AutomationObject {
    private readonly Dictionary<string, object> _values;
    public FolderGlobals(Dictionary<string, object> values) : base(typeof(Globals)) { _values = values; }
    public object get_VariableValue(string name) { return _values[name]; }
    public void set_VariableValue(string name, object value) { _values[name] = value; }
    public bool get_VariableExists(string name) { return _values.ContainsKey(name); }
  }

  public class FolderDebugger : AutomationObject {
    public FolderDebugger() : base(typeof(Debugger)) { CurrentMode = dbgDebugMode.dbgDesignMode; }
    /// <summary>
    /// Settable here, while EnvDTE's Debugger.CurrentMode is read-only and follows the debugger's
    /// state.
    /// </summary>
    public dbgDebugMode CurrentMode { get; set; }
  }

  public class FolderToolWindows : AutomationObject {
    public FolderToolWindows() : base(typeof(ToolWindows)) { OutputWindow = new FolderOutputWindow(); }
    public FolderOutputWindow OutputWindow { get; private set; }
  }

  /// <summary>The output window: its panes write to the console and keep the text.</summary>
  public class FolderOutputWindow : AutomationObject {
    public FolderOutputWindow() : base(typeof(OutputWindow)) {
      Text = new StringBuilder();
      OutputWindowPanes = new FolderOutputWindowPanes(Text);
    }
    public StringBuilder Text { get; private set; }
    public FolderOutputWindowPanes OutputWindowPanes { get; private set; }
  }

  public class FolderOutputWindowPanes : AutomationObject {
    private readonly List<FolderOutputWindowPane> _panes = new List<FolderOutputWindowPane>();
    private readonly StringBuilder _text;
    public FolderOutputWindowPanes(StringBuilder text) : base(typeof(OutputWindowPanes)) { _text = text; }
    public int Count { get { return _panes.Count; } }
    public IEnumerator GetEnumerator() { return _panes.Select(p => p.Proxy).ToList().GetEnumerator(); }
    public FolderOutputWindowPane Add(string name) {
      var pane = new FolderOutputWindowPane(name, _text);
      _panes.Add(pane);
      return pane;
    }
  }

  public class FolderOutputWindowPane : AutomationObject {
    private readonly StringBuilder _text;
    public FolderOutputWindowPane(string name, StringBuilder text) : base(typeof(OutputWindowPane)) { Name = name; _text = text; }
    public string Name { get; private set; }
    public void OutputString(string text) {
      _text.Append(text);
      Console.Write("[" + Name + "] " + text);
    }
  }
}
