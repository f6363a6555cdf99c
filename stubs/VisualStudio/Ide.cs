// Stand-in for the Visual Studio IDE's automation object (DTE2) with its globals and selection, where no
// Visual Studio runs: one open solution holding one project, built from an assembly (by default the entry
// assembly), selected in the solution explorer. Members the callers never use throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VisualStudio.StandIn {
  public class Ide : EnvDTE80.DTE2 {
    private static Ide msCurrent;
    private readonly Solution mSolution;
    private readonly Globals mGlobals;
    private readonly SelectedItems mSelectedItems;

    /// <summary>The IDE handed out where none runs; created on first use over the entry assembly.</summary>
    public static Ide Current {
      get { return msCurrent ?? (msCurrent = new Ide(Assembly.GetEntryAssembly())); }
      set { msCurrent = value; }
    }

    /// <summary>An IDE whose open solution holds one project, built from the given assembly, and selected.</summary>
    public Ide(Assembly pProjectAssembly) {
      mGlobals = new Globals(this);
      mSolution = new Solution(this);
      var project = new Project(this, mSolution.ProjectList, pProjectAssembly);
      mSolution.ProjectList.Add(project);
      mSelectedItems = new SelectedItems(this, new SelectedItem(this, project));
    }

    public string Name { get { return "Visual Studio"; } }
    public string FileName { get { return ""; } }
    public string Version { get { return "17.0"; } }
    public object CommandBars { get { throw new NotImplementedException(); } }
    public EnvDTE.Windows Windows { get { throw new NotImplementedException(); } }
    public EnvDTE.Events Events { get { throw new NotImplementedException(); } }
    public EnvDTE.AddIns AddIns { get { throw new NotImplementedException(); } }
    public EnvDTE.Window MainWindow { get { throw new NotImplementedException(); } }
    public EnvDTE.Window ActiveWindow { get { throw new NotImplementedException(); } }
    public EnvDTE.vsDisplay DisplayMode { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.Solution Solution { get { return mSolution; } }
    public EnvDTE.Commands Commands { get { throw new NotImplementedException(); } }
    EnvDTE.Properties EnvDTE80.DTE2.get_Properties(string Category, string Page) { throw new NotImplementedException(); }
    public EnvDTE.SelectedItems SelectedItems { get { return mSelectedItems; } }
    public string CommandLineArguments { get { throw new NotImplementedException(); } }
    bool EnvDTE80.DTE2.get_IsOpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
    public EnvDTE.DTE DTE { get { return this; } }
    public int LocaleID { get { return 1033; } }
    public EnvDTE.WindowConfigurations WindowConfigurations { get { throw new NotImplementedException(); } }
    public EnvDTE.Documents Documents { get { throw new NotImplementedException(); } }
    public EnvDTE.Document ActiveDocument { get { throw new NotImplementedException(); } }
    public EnvDTE.Globals Globals { get { return mGlobals; } }
    public EnvDTE.StatusBar StatusBar { get { throw new NotImplementedException(); } }
    public string FullName { get { return ""; } }
    public bool UserControl { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.ObjectExtenders ObjectExtenders { get { throw new NotImplementedException(); } }
    public EnvDTE.Find Find { get { throw new NotImplementedException(); } }
    public EnvDTE.vsIDEMode Mode { get { throw new NotImplementedException(); } }
    public EnvDTE.ItemOperations ItemOperations { get { throw new NotImplementedException(); } }
    public EnvDTE.UndoContext UndoContext { get { throw new NotImplementedException(); } }
    public EnvDTE.Macros Macros { get { throw new NotImplementedException(); } }
    public object ActiveSolutionProjects { get { return new object[] { mSolution.Item(1) }; } }
    public EnvDTE.DTE MacrosIDE { get { throw new NotImplementedException(); } }
    public string RegistryRoot { get { throw new NotImplementedException(); } }
    public EnvDTE.DTE Application { get { return this; } }
    public EnvDTE.ContextAttributes ContextAttributes { get { throw new NotImplementedException(); } }
    public EnvDTE.SourceControl SourceControl { get { throw new NotImplementedException(); } }
    public bool SuppressUI { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.Debugger Debugger { get { throw new NotImplementedException(); } }
    public string Edition { get { throw new NotImplementedException(); } }
    public EnvDTE80.ToolWindows ToolWindows { get { throw new NotImplementedException(); } }
    public void Quit() { throw new NotImplementedException(); }
    public object GetObject(string Name) { throw new NotImplementedException(); }
    public EnvDTE.Window OpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
    public void ExecuteCommand(string CommandName, string CommandArgs) { throw new NotImplementedException(); }
    public EnvDTE.wizardResult LaunchWizard(string VSZFile, ref object[] ContextParams) { throw new NotImplementedException(); }
    public string SatelliteDllPath(string Path, string Name) { throw new NotImplementedException(); }
    public uint GetThemeColor(EnvDTE80.vsThemeColors Element) { throw new NotImplementedException(); }
    EnvDTE.Properties EnvDTE.DTE.get_Properties(string Category, string Page) { throw new NotImplementedException(); }
    bool EnvDTE.DTE.get_IsOpenFile(string ViewKind, string FileName) { throw new NotImplementedException(); }
  }

  public class Globals : EnvDTE.Globals {
    private readonly Ide mIde;
    private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();
    private readonly HashSet<string> mPersisted = new HashSet<string>();

    /// <summary>Variables live in memory for the life of the stand-in IDE.</summary>
    public Globals(Ide pIde) { mIde = pIde; }

    public EnvDTE.DTE DTE { get { return mIde; } }
    public object Parent { get { return mIde; } }
    public object this[string VariableName] {
      // As in the IDE, reading a variable that was never set throws.
      get { if (!mValues.ContainsKey(VariableName)) throw new ArgumentException("No global variable " + VariableName); return mValues[VariableName]; }
      set { mValues[VariableName] = value; }
    }
    void EnvDTE.Globals.set_VariablePersists(string VariableName, bool pVal) { if (pVal) mPersisted.Add(VariableName); else mPersisted.Remove(VariableName); }
    bool EnvDTE.Globals.get_VariablePersists(string VariableName) { return mPersisted.Contains(VariableName); }
    bool EnvDTE.Globals.get_VariableExists(string Name) { return mValues.ContainsKey(Name); }
    public object VariableNames { get { return new List<string>(mValues.Keys).ToArray(); } }
  }

  public class SelectedItems : EnvDTE.SelectedItems {
    private readonly Ide mIde;
    private readonly List<EnvDTE.SelectedItem> mItems;

    public SelectedItems(Ide pIde, params EnvDTE.SelectedItem[] pItems) { mIde = pIde; mItems = new List<EnvDTE.SelectedItem>(pItems); }

    public int Count { get { return mItems.Count; } }
    public EnvDTE.DTE Parent { get { return mIde; } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public bool MultiSelect { get { return false; } }
    public EnvDTE.SelectionContainer SelectionContainer { get { throw new NotImplementedException(); } }
    public EnvDTE.SelectedItem Item(object index) { return mItems[Convert.ToInt32(index) - 1]; }
    public IEnumerator GetEnumerator() { return mItems.GetEnumerator(); }
  }

  public class SelectedItem : EnvDTE.SelectedItem {
    private readonly Ide mIde;
    private readonly EnvDTE.Project mProject;

    /// <summary>A project selected in the solution explorer.</summary>
    public SelectedItem(Ide pIde, EnvDTE.Project pProject) { mIde = pIde; mProject = pProject; }

    public EnvDTE.SelectedItems Collection { get { throw new NotImplementedException(); } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public EnvDTE.Project Project { get { return mProject; } }
    public EnvDTE.ProjectItem ProjectItem { get { return null; } }
    public string Name { get { return mProject.Name; } }
    public short InfoCount { get { throw new NotImplementedException(); } }
    object EnvDTE.SelectedItem.get_Info(short index) { throw new NotImplementedException(); }
  }
}
