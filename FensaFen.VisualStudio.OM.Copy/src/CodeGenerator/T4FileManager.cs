/*
 * Splits the text a T4 template writes into one StringBuilder into named blocks, and writes each
 * block to its own file next to the template. StartNewFile and StartNewClass open a Block that
 * remembers its start offset. Opening the next block, or calling GenerateFiles, ends the previous
 * block and registers it if it holds text. StartNewClass puts up to MaxClassesPerFile classes into
 * each generated file. GenerateFiles writes each registered block wrapped in header and footer
 * text, then clears the builder. Under Visual Studio a subclass also updates project items, links
 * and references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.TextTemplating;

using FensaFen.VisualStudio.DTE;
using FensaFen.Core;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
  public class T4FileManager {
    private bool _forceNewFile;

    /// <summary>
    /// A host that also implements IServiceProvider gets the Visual Studio subclass; any other host
    /// gets plain file writing only.
    /// </summary>
    public static T4FileManager Create(ITextTemplatingEngineHost host,
      StringBuilder template, TemplateSettings settings, Func<int, string> generateFileNameFunc) {

      IServiceProvider hostServiceProvider = host as IServiceProvider;
      if (hostServiceProvider == null) {
        return new T4FileManager(host, template, settings, generateFileNameFunc);
      } else {
        return new T4FileManagerForVS(host, template, settings, generateFileNameFunc);
      }
    }

    private T4FileManager(ITextTemplatingEngineHost host,
      StringBuilder template, TemplateSettings settings, Func<int, string> generateFileNameFunc) {
      Host = host;
      Builder = template;
      GenerateFileName = generateFileNameFunc;
      this.MaxClassesPerFile = settings.MaxClassesPerFile;
      ODataEnabled = settings.ODataEnabled;
      ContentBlocks = new List<Block>();
      // Starting true makes the first StartNewClass call open a file even though CurrentGroupSize
      // is still zero.
      this._forceNewFile = true;
    }

    protected ITextTemplatingEngineHost Host { get; private set; }
    protected StringBuilder Builder { get; private set; }
    public int MaxClassesPerFile { get; private set; }
    public bool ODataEnabled { get; private set; }

    public int CurrentGroupNumber { get; private set; }
    public int CurrentGroupSize { get; private set; }


    /// <summary>
    /// Constructing the Block ends the current block and makes the new one current. Setting the
    /// flag makes the next StartNewClass open a fresh generated file instead of adding to this one.
    /// </summary>
    public void StartNewFile(String name, OMFileType fileType) {
      if (name == null) throw new ArgumentNullException("name");
      var block = new Block(this, name, fileType);
      _forceNewFile = true;
    }

    public System.Action HeaderAction { get; set; }
    public System.Action FooterAction { get; set; }

    /// <summary>
    /// With MaxClassesPerFile 2, the first call opens the file for group 0, leaving size 1 and
    /// group number 1. The second call only raises the size to 2, and the third opens the file for
    /// group 1. A limit of zero or less opens a file on every call.
    /// </summary>
    public void StartNewClass() {
      if ((CurrentGroupSize >= MaxClassesPerFile) || _forceNewFile) {
        var fileName = this.GenerateFileName(CurrentGroupNumber);
        StartNewFile(fileName, OMFileType.GeneratedCode);
        // Cleared after StartNewFile sets it, so only explicit StartNewFile calls force the next
        // file break.
        _forceNewFile = false;
        CurrentGroupSize = 1;
        CurrentGroupNumber++;
      } else {
        CurrentGroupSize++;
      }
      
    }

    /// <summary>
    /// True right after a class has started a new file, and after an explicit StartNewFile until
    /// the next class starts.
    /// </summary>
    public bool IsNewFile { get { return this.CurrentGroupSize == 1 || _forceNewFile; } }

    protected  Func<int, string> GenerateFileName { get; private set; } 

    /// <summary>
    /// Ending the current block first is what registers its text. Each file is then written in the
    /// template's folder under its block's Name.
    /// </summary>
    public virtual void GenerateFiles() {
      if (CurrentBlock != null) {
        CurrentBlock.End();
      }
      var templateDir = Path.GetDirectoryName(Host.TemplateFile);
      foreach (var block in ContentBlocks) {
        CurrentBlock = block;
        var filePath = Path.Combine(templateDir, block.Name);
        // FileName has to be set before BlockExists runs, because that check tests this path on
        // disk.
        block.FileName = filePath;
        if (block.FileType.IsCustomizableCode() && this.BlockExists(block)) {
          // A customizable file that already exists is left untouched. Clearing FileName keeps it
          // out of the blocks the Visual Studio subclass passes on to project updates.
          block.FileName = string.Empty;
          continue;
        }
        var fileContent = block.ToText();
        // checkIfChanged is false here, so each written block overwrites its file even when the
        // content is unchanged.
        CreateFile(filePath, fileContent, false);
      }

      // Header and footer text appended during ToText goes into the same builder, so clearing it
      // discards that text along with the block text.
      Builder.Clear();

    }

    public virtual void PostGenerateActions() {
      //  no-op
    }

    protected virtual bool BlockExists(Block block) {
      return File.Exists(block.FileName);

    }

    public Block CurrentBlock { get; private set; }


    protected virtual void CreateFile(String fileName, String content, bool checkIfChanged) {
      if (!checkIfChanged || IsFileContentDifferent(fileName, content)) {
        File.WriteAllText(fileName, content);
      }
    }

    protected bool IsFileContentDifferent(string fileName, string newContent) {
      // True when the file is missing or its current text differs from newContent.
      return !(File.Exists(fileName) && (File.ReadAllText(fileName) == newContent));
    }

    private List<Block> ContentBlocks { get; set; }


    /// <summary>
    /// Adds Visual Studio work around plain file writing. It checks files out of source control
    /// before writing and nests generated files under the template item. It also keeps Silverlight
    /// links in step and adds assembly references.
    /// </summary>
    private class T4FileManagerForVS : T4FileManager {
     

      internal T4FileManagerForVS(ITextTemplatingEngineHost host, StringBuilder builder,
        TemplateSettings settings, Func<int, string> generateFileNameFunc)
        : base(host, builder, settings, generateFileNameFunc) {

        var hostServiceProvider = (IServiceProvider)host;
        

        if (hostServiceProvider == null) {
          throw new ArgumentNullException("Could not obtain IServiceProvider");
        }

        _dte = (EnvDTE.DTE)hostServiceProvider.GetService(typeof(EnvDTE.DTE));

        if (_dte == null) {
          throw new ArgumentNullException("Could not obtain DTE from host");
        }
        _dteHelper = new DTEHelper((DTE2)_dte);

        // The template's own project item is the parent under which generated files are nested.
        _templateProjectItem = _dte.Solution.FindProjectItem(host.TemplateFile);
        _checkOutAction = (fileName) => _dte.SourceControl.CheckOutItem(fileName);
        _updateProjectAction = (keepBlocks) => UpdateProjectItem(_templateProjectItem, keepBlocks);
      }

      public override void GenerateFiles() {
        // When the template item cannot hold child items, nothing is written at all.
        if (this._templateProjectItem.ProjectItems == null) {
          return;
        }

        base.GenerateFiles();

        // Only blocks that were written, those with a non-empty FileName, are passed on. The
        // delegate call is started and then awaited, so this returns only after the project update
        // has finished.
        _updateProjectAction.EndInvoke(_updateProjectAction.BeginInvoke(ContentBlocks.Where(b => !string.IsNullOrEmpty(b.FileName)), null, null));
      }

      public override void PostGenerateActions() {
        // Relies on _linkedProject, which GenerateFiles sets, so this must run after
        // GenerateFiles.
        UpdateProjectReferences();
      }

      protected override void CreateFile(string fileName, string content, bool checkIfChanged) {
        if (!checkIfChanged || IsFileContentDifferent(fileName, content)) {
          CheckoutFileIfRequired(fileName);
          File.WriteAllText(fileName, content);
        }
      }

      /// <summary>
      /// A file counts as existing if any item anywhere in the project has the same name, ignoring
      /// case, or if the path exists on disk.
      /// </summary>
      protected override bool BlockExists(Block block) {
        if (_projectItemMap == null) {
          // Built once on first use and keyed by lower-cased item name; when several items share a
          // name the first one is kept.
          _projectItemMap = DTEHelper.GetProjectItems(_templateProjectItem.ContainingProject, true, x => true).GroupBy(pi => pi.Name.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
        }
        return  _projectItemMap.ContainsKey(block.Name.ToLowerInvariant()) ||  File.Exists(block.FileName);

      }

      private void UpdateProjectItem(EnvDTE.ProjectItem templateProjectItem, IEnumerable<Block> keepBlocks ) {
        // needed to run Async
        var keepFileNames = new HashSet<string>(keepBlocks.Select(b => b.FileName));
        // Existing child items of the template are keyed by their first file path, which matches
        // the full paths stored in each block's FileName.
        var existingProjectItems = templateProjectItem.ProjectItems.Cast<EnvDTE.ProjectItem>().ToDictionary(GetFirstFileName, pi => pi);
        // EnvDTE calls are single threaded so use the capture list approach.
        var removedFileNames = new List<string>();
        foreach (var pair in existingProjectItems) {
          // Items that are no longer produced are deleted, and their paths are recorded so that
          // matching links can later be removed from the linked project.
          if (!keepFileNames.Contains(pair.Key)) {
            var fn = pair.Value.get_FileNames(0);
            pair.Value.Delete();
            removedFileNames.Add(fn);
          }
        }

        foreach (var block in keepBlocks) {
          // Generated files are nested under the template and added only when missing.
          // Customizable files are added at the project root instead.
          if (block.FileType.IsGeneratedCode()) {
            if (!existingProjectItems.ContainsKey(block.FileName)) {
              templateProjectItem.ProjectItems.AddFromFile(block.FileName);
            }
          } else if (block.FileType.IsCustomizableCode()) {
            templateProjectItem.ContainingProject.ProjectItems.AddFromFile(block.FileName);
          }
        }

        // Stored for UpdateProjectReferences, which adds client references to this project; it is
        // null when no Silverlight project was chosen.
        _linkedProject = GenerateLinks(keepBlocks, removedFileNames);



      }

      private Project GenerateLinks(IEnumerable<Block> keepBlocks, IEnumerable<String> fileNamesToRemove) {

        // The first kept block's file decides which Silverlight project receives the links.
        Project linkedProject = FindLinkedSLProject(keepBlocks.First().FileName);
        if (linkedProject == null) {
          return null;
        }
        //create link folder
        ProjectItems linkedProjectItems = null;
        try {
          // Item throws when no "Shared Code" folder exists, and the links then go to the project
          // root.
          var sharedPI = linkedProject.ProjectItems.Item("Shared Code");
          linkedProjectItems = sharedPI.ProjectItems;
        } catch {
          linkedProjectItems = linkedProject.ProjectItems;
        }

        // create links
        foreach (var block in keepBlocks.Where(b => b.FileType.IsLinked())) {
          ProjectItem itemToAdd = DTEHelper.GetProjectItemByFileName(linkedProject, block.FileName);
          if (itemToAdd == null) {
            linkedProjectItems.AddFromFile(block.FileName);
          }
        }
        // delete extra links
        fileNamesToRemove.ForEach(fn => RemoveLinkedFile(linkedProject, fn));

        linkedProject.Save(null);
        return linkedProject;
      }

      private Project FindLinkedSLProject(string linkedFileName) {
        // we want to add links to the first file in the group of generated files. That file will only have access
        // to the most "important" silverlight project.

        var slProjects  = _dteHelper.SilverlightProjects;
        // With no Silverlight project nothing is linked; a single one is used without further
        // checks.
        if (slProjects.Count == 0) return null;
        if (slProjects.Count == 1) return slProjects.First();
        
        // most cases are handled by this next statement. The only exception is if there are 
        // multiple silverlight projects that conform to the naming convention below and no
        // initial requirement to create a client context. i.e. a customer linking to a
        // silverlight client assembly other than the default one.
        var existingSlProject = slProjects.FirstOrDefault(p => IsFileLinked(p, linkedFileName));
         
        if (existingSlProject != null) {
          return existingSlProject;
        }


        var serverAssemblyNameRoot = GetServerAssemblyNameRoot();
      
        // sort so we get the shortest name first;
        var sortedProjects = slProjects.Select(p => new Tuple<Project, string>(p, DTEHelper.GetAssemblySimpleName(p))).OrderBy(t => t.Item2);
        // OrderBy compares names as strings, so "Shop" sorts ahead of "Shop.SL". The first
        // compatible name in that order wins.
        var preferredProject = sortedProjects.FirstOrDefault(t => IsCompatibleAssemblyName(t.Item2, serverAssemblyNameRoot));
        if (preferredProject != null) {
          return preferredProject.Item1;
        } else {
          String msg = String.Format("*** Unable to locate an assembly in which to create a Silverlight link file.\n*** Unable to locate a Silverlight client assembly with an assembly name starting with: '{0}'",
            serverAssemblyNameRoot);
          // When no project matches, the failure is reported in the output window and no links are
          // made.
          _dteHelper.WriteToOutputWindow("DevForce", msg);
          return null;
        }
      }

      /// <summary>
      /// "Shop.Web" gives "Shop", and "ShopWeb" also gives "Shop"; the suffix test ignores case.
      /// Any other name is returned unchanged.
      /// </summary>
      private string GetServerAssemblyNameRoot() {
        var serverProj = this._templateProjectItem.ContainingProject;
        var serverAssemblyNameRoot = DTEHelper.GetAssemblySimpleName(serverProj);
        if (serverAssemblyNameRoot.EndsWith(".Web", StringComparison.OrdinalIgnoreCase)) {
          return serverAssemblyNameRoot.Substring(0, serverAssemblyNameRoot.Length - 4);
        } else if (serverAssemblyNameRoot.EndsWith("Web", StringComparison.OrdinalIgnoreCase)) {
          return serverAssemblyNameRoot.Substring(0, serverAssemblyNameRoot.Length - 3);
        } else {
          return serverAssemblyNameRoot;
        }
      }

      private bool IsFileLinked(Project slProject, string serverLinkedFileName) {
        return DTEHelper.GetProjectItemByFileName(slProject, serverLinkedFileName) != null;
      }

      private bool IsCompatibleAssemblyName(String slAssemblyName, String serverAssemblyNameRoot) {
        // Compatible means the client name is the root itself or the root followed by a dotted
        // suffix, for example "Shop.SL"; every occurrence of the root is removed, not only a
        // leading one. An empty root accepts no name.
        if (String.IsNullOrEmpty(serverAssemblyNameRoot)) return false;
        // With root "Shop", "ShopClient" leaves "Client" and is rejected.
        String testRoot = slAssemblyName.Replace(serverAssemblyNameRoot, "");
        if (String.IsNullOrEmpty(testRoot) || (testRoot.Substring(0, 1) == ".")) {
          return true;
        } else
          return false;
      }   

     

     

      /// <summary>
      /// A null project, or one with no item for the path, is left unchanged. Otherwise Remove
      /// takes that item out of the linked project.
      /// </summary>
      private void RemoveLinkedFile(Project linkedProject, string fileName) {
        if (linkedProject == null) {
          return;
        }
        ProjectItem itemToRemove = DTEHelper.GetProjectItemByFileName(linkedProject, fileName);
        if (itemToRemove != null) {
          itemToRemove.Remove();
        }
      }

      /// <summary>
      /// Server references are always requested, OData references only when the settings enable
      /// them. Client references follow only if a project was linked.
      /// </summary>
      private void UpdateProjectReferences() {
        Project project = this._templateProjectItem.ContainingProject;
        // DevForce references
        string[] requiredServerReferences = new string[] {"FensaFen.Core", "FensaFen.EntityModel", "FensaFen.Validation",
                                "System.Runtime.Serialization", "System.ComponentModel.DataAnnotations"};
        foreach (string refName in requiredServerReferences) {
          AddReference(project, refName);
        }

        // WCF Data Services references
        if (ODataEnabled) {
          var dataServices = new string[] { "System.Data.Services", "System.Data.Services.Client"};
          foreach (string refName in dataServices) {
            AddReference(project, refName);
          }
        }

        // Link project references
        AddRefsToLinkedProject(_linkedProject);

      }

      private void AddRefsToLinkedProject(Project linkedProject) {
        if (linkedProject == null) {
          return;
        }
        // FensaFen client assemblies are referenced by full path under this folder; framework
        // assemblies are referenced by name.
        var slAsmPath = InternalFns.GetFensaFenSilverlightAssembliesPath();

      // DevForce references
        string[] requiredClientReferences = new string[] {
          Path.Combine(slAsmPath, "FensaFen.Core.SL.dll"), 
          Path.Combine(slAsmPath, "FensaFen.EntityModel.SL.dll"), 
          Path.Combine(slAsmPath, "FensaFen.Validation.SL.dll"),
          "System.Runtime.Serialization", 
          "System.ComponentModel.DataAnnotations",
          "System.Windows"
        };
        foreach (string refName in requiredClientReferences) {
          AddReference(linkedProject, refName);
        }

      }

      private void AddReference(Project project, string referenceName) {
        try {
          DTEHelper.AddReference(project, referenceName);
        } catch (Exception) {
          // Ignore "reference already added exception" 
          // Unclear why we can't check for it, but risked removing "Out-of-Sync" messages
          // which are very helpful
        }
      }


      private void CheckoutFileIfRequired(string fileName) {
        SourceControl sc = _dte.SourceControl;
        // Checks out only when source control is present, tracks the file and has not already
        // checked it out. The check-out is awaited before the write goes ahead.
        if (sc != null && sc.IsItemUnderSCC(fileName) && !sc.IsItemCheckedOut(fileName)) {
          _checkOutAction.EndInvoke(_checkOutAction.BeginInvoke(fileName, null, null));
        }
      }

      private static string GetFirstFileName(EnvDTE.ProjectItem pi) {
        // Supplies the dictionary key used in UpdateProjectItem.
        return pi.get_FileNames(0);
      }

      private EnvDTE.ProjectItem _templateProjectItem;
      /// <summary>
      /// Built lazily by BlockExists and kept for the rest of the run.
      /// </summary>
      private Dictionary<string, ProjectItem> _projectItemMap;
      private EnvDTE.DTE _dte;
      private System.Action<string> _checkOutAction;
      private System.Action<IEnumerable<Block>> _updateProjectAction;
      private DTEHelper _dteHelper;
      /// <summary>
      /// Set by UpdateProjectItem and read by UpdateProjectReferences.
      /// </summary>
      private EnvDTE.Project _linkedProject;
    }

    /// <summary>
    /// A slice of the manager's builder, running _length characters from _start. Root blocks become
    /// files, while child blocks only capture header or footer text.
    /// </summary>
    public class Block {
      public Block(T4FileManager manager, String name, OMFileType fileType) 
        : this(manager, name, fileType, null) {
      }

      /// <summary>
      /// Child blocks copy the parent's name and type but get no header or footer of their own, so
      /// rendering one never recurses.
      /// </summary>
      private Block(Block parentBlock) : this(parentBlock.Manager, parentBlock.Name, parentBlock.FileType, parentBlock) {
      }

      private Block(T4FileManager manager, String name, OMFileType fileType, Block parentBlock) {
        Manager = manager;
        Name = name;
        FileType = fileType;
        // The block begins wherever the builder currently ends.
        _start = manager.Builder.Length;
        ParentBlock = parentBlock;
        if (parentBlock == null) {
          HeaderAction = manager.HeaderAction;
          FooterAction = manager.FooterAction;
        }
       
        // Finalize the last block because we are now at the start of a new one
        if (manager.CurrentBlock != null) {
          manager.CurrentBlock.End();

        }
        manager.CurrentBlock = this;
      }

      public String ToText() {
        return GetText(HeaderAction)
          + this.GetBaseText()
          + GetText(FooterAction);
       }

      public bool IsFirst {
        get {
          // A child block answers for its parent; the result is true when that root is the first
          // registered block.
          Block rootBlock = (ParentBlock == null) ? this : ParentBlock;
          return rootBlock == this.Manager.ContentBlocks[0];
        }
      }


      public void End() {
        // Do nothing if this block has already ended
        if (_length > 0) {
          return;
        }

        // A block opened at offset 100 and ended at 340 gets length 240 and is registered. A block
        // with zero length stays unregistered and can be ended again later.
        _length = Manager.Builder.Length - _start;
        // Remember incomplete blocks while they are being built, but delete them if they never complete.
        if (ParentBlock == null && _length > 0) {
          Manager.ContentBlocks.Add(this);
        }
        Manager.CurrentBlock = null;
      }

      private String GetBaseText() {
        return Manager.Builder.ToString(_start, _length);
      }

      private String GetText(Action action) {
        if (action == null) return String.Empty;
        // Runs the action into a temporary child block at the end of the builder and returns only
        // the text the action appended.
        Block block = new Block(this);
        action();
        block.End();
        return block.ToText();
      }

      public T4FileManager Manager { get; private set; }
      public Block ParentBlock { get; private set; }
      public String Name { get; private set; }
      public string FileName { get; internal set; }
      public OMFileType FileType { get; private set; }
      public Action HeaderAction { get; internal set; }
      public Action FooterAction { get; internal set; }

      private int _start, _length;
    }

  }
  
}
