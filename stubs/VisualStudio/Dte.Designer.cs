// Stand-in for Visual Studio's automation model, the part a WinForms designer host needs where no Visual Studio
// runs: the IDE that DTEHelper.GetCurrentDTE hands out (the first one made in the process, or one over the entry
// assembly), a solution whose one project is a built assembly with the references it was compiled against, that
// project selected, and the version and key token of a reference's assembly.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using EnvDTE;

namespace VisualStudio.StandIn {

  public partial class Dte {
    private static Dte msCurrent;
    private VsProject mSelectedProject;

    /// <summary>The IDE where none runs: the first made in this process, else one over the entry assembly.</summary>
    public static Dte Current {
      get { return msCurrent ?? (msCurrent = new Ide(Assembly.GetEntryAssembly())); }
      set { msCurrent = value; }
    }

    /// <summary>Opens a solution whose one project, selected, has the given assembly as its output.</summary>
    protected void OpenProjectOf(Assembly pOutputAssembly) {
      string name = pOutputAssembly.GetName().Name;
      var project = new VsProject(mSolution, Path.Combine(Path.GetDirectoryName(pOutputAssembly.Location), name + ".csproj")) { Name = name };
      foreach (AssemblyName reference in pOutputAssembly.GetReferencedAssemblies())
        ((VsVSProject)project.Object).ReferenceList.Add(reference.Name);
      mSolution.ProjectList.Add(project);
      mSelectedProject = project;
    }
  }

  /// <summary>An IDE whose open solution holds one project, selected, built into the given assembly.</summary>
  public class Ide : Dte {
    public Ide(Assembly pOutputAssembly) { OpenProjectOf(pOutputAssembly); }

    /// <summary>The same IDE as <see cref="Dte.Current"/>.</summary>
    public static new Dte Current { get { return Dte.Current; } set { Dte.Current = value; } }
  }

  public partial class VsReference {
    /// <summary>The version of the referenced assembly, as the runtime resolves its name.</summary>
    public string Version { get { var assembly = Resolve(); return assembly == null ? "0.0.0.0" : assembly.GetName().Version.ToString(); } }

    /// <summary>Hex digits; empty for an assembly without a strong name, as the IDE shows it.</summary>
    public string PublicKeyToken {
      get {
        var assembly = Resolve();
        byte[] token = assembly == null ? null : assembly.GetName().GetPublicKeyToken();
        return token == null ? string.Empty : BitConverter.ToString(token).Replace("-", "").ToLowerInvariant();
      }
    }

    private Assembly Resolve() {
      var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == mName);
      if (loaded != null) return loaded;
      try { return Assembly.Load(mName); } catch (Exception) { return null; }
    }
  }

  /// <summary>The selection when one project is selected in the solution explorer.</summary>
  public class VsProjectSelection : SelectedItems {
    internal VsProjectSelection(Dte pDte, Project pProject) { mDte = pDte; mItem = new VsSelectedProject(pDte, this, pProject); }
    private readonly Dte mDte;
    private readonly VsSelectedProject mItem;
    public int Count { get { return 1; } }
    public SelectedItem Item(object index) { if (Convert.ToInt32(index) != 1) throw new ArgumentException("No selected item " + index); return mItem; }
    public IEnumerator GetEnumerator() { return new object[] { mItem }.GetEnumerator(); }
    public DTE Parent { get { return mDte; } }
    public DTE DTE { get { return mDte; } }
    public bool MultiSelect { get { return false; } }
    public SelectionContainer SelectionContainer { get { throw Dte.NotCalled(); } }
  }

  public class VsSelectedProject : SelectedItem {
    internal VsSelectedProject(Dte pDte, SelectedItems pCollection, Project pProject) { mDte = pDte; mCollection = pCollection; mProject = pProject; }
    private readonly Dte mDte;
    private readonly SelectedItems mCollection;
    private readonly Project mProject;
    public SelectedItems Collection { get { return mCollection; } }
    public DTE DTE { get { return mDte; } }
    public Project Project { get { return mProject; } }
    public ProjectItem ProjectItem { get { return null; } }
    public string Name { get { return mProject.Name; } }
    public short InfoCount { get { throw Dte.NotCalled(); } }
    object SelectedItem.get_Info(short index) { throw Dte.NotCalled(); }
  }
}
