using EnvDTE;
using FensaFen.Core;
using FensaFen.VisualStudio.DTE;
using Microsoft.VisualStudio.TextTemplating;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using IO = System.IO;
using DTE = FensaFen.VisualStudio.DTE;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
  /// <summary>
  /// Class responsible for T4 file generation. Creates files and updates referenced projects and linked projects.
  /// </summary>
  public class T4FileManager {   

    /// <summary>
    /// Create an instance of the T4FileManager, automatically choosing the manager implementation
    /// appropriate to the host.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="template"></param>
    /// <param name="settings"></param>
    /// <param name="generateFileNameFunc"></param>
    /// <returns></returns>
    public static T4FileManager Create(ITextTemplatingEngineHost host, StringBuilder template, 
      TemplateSettings settings, Func<Int32,String,String> generateFileNameFunc) {

      // Hosts that expose IServiceProvider, such as Visual Studio, get the manager that also
      // updates projects and source control. Other hosts only write files to disk.
      if (!(host is IServiceProvider)) {
        return new T4FileManager(host, template, settings, generateFileNameFunc);
      } else {
        return new T4FileManagerForVS(host, template, settings, generateFileNameFunc);
      }        

    }


    private T4FileManager(ITextTemplatingEngineHost host, StringBuilder template, 
        TemplateSettings settings, Func<Int32,String,String> generateFileNameFunc) {
      Host = host;
      Builder = template;
      GenerateFileName = generateFileNameFunc;
      MaxClassesPerFile = settings.MaxClassesPerFile;
      ODataEnabled = settings.ODataEnabled;
      ContentBlocks = new List<Block>();
      // Starts true so that the first StartNewClass opens a file even though CurrentGroupSize is
      // still 0.
      _forceNewFile = true;
      
    }

    /// <summary>
    /// Host passed into the add-in by the current T4 Text Template run.
    /// </summary>
    protected ITextTemplatingEngineHost Host { get; private set; }

    /// <summary>
    /// Text generation object passed into the add-in by the current T4 Text Template run.
    /// </summary>
    protected StringBuilder Builder { get; private set; }

    /// <summary>
    /// The model config setting determine how many entities in are generated per file.
    /// </summary>
    public int MaxClassesPerFile { get; private set; }

    /// <summary>
    /// Flag indicating whether OData is enabled.
    /// </summary>
    public bool ODataEnabled { get; private set; }

    /// <summary>
    /// Get the ordinal number of the current group.
    /// </summary>
    public int CurrentGroupNumber { get; private set; }

    /// <summary>
    /// Get the size of current group
    /// </summary>
    public int CurrentGroupSize { get; private set; }

    /// <summary>
    /// Create a new output file.
    /// </summary>
    /// <param name="name"></param>
    /// <param name="fileType"></param>
    public void StartNewFile(String name, OMFileType fileType) {
      if (name == null) throw new ArgumentNullException("name");
      // Constructing the Block ends the block that is currently open and makes the new block
      // current. The manager reaches it through CurrentBlock.
      var block = new Block(this, name, fileType);
      // After an explicit file, the next class starts a new group instead of joining this file.
      _forceNewFile = true;
    }

    /// <summary>
    /// Header action for file.
    /// </summary>
    public Action HeaderAction { get; set; }

    /// <summary>
    /// Footer action for file.
    /// </summary>
    public Action FooterAction { get; set; }

    /// <summary>
    /// Inform manager that a new class is about to used which allows manager to decide if 
    /// it needs to wrap it up and start a new file with a new name based on the just ended ones.
    /// </summary>
    /// <param name="className"></param>
    public void StartNewClass(String className) {
      String newFileName = null;
      // With one class per file, each class gets its own file, and the group number passed is -1.
      // The group counters are not advanced.
      if (MaxClassesPerFile == 1) {
        newFileName = GenerateFileName(-1, className);
      } else {
        // Example with MaxClassesPerFile = 3: class 1 is forced and named with group 0. Classes 2
        // and 3 only raise CurrentGroupSize to 2 and 3. Class 4 reaches the limit and is named
        // with group 1. The name always uses the number before it is incremented. A value of 0 or
        // less makes this test always true, so every class starts a numbered file.
        if (CurrentGroupSize >= MaxClassesPerFile || _forceNewFile) {
          newFileName = GenerateFileName(CurrentGroupNumber, className);
          CurrentGroupSize = 1;
          CurrentGroupNumber++;
        } else {
          CurrentGroupSize++;
          // The class text goes on into the block that is already open.
          return;
        }
      }
      StartNewFile(newFileName, OMFileType.GeneratedCode);
      // Must come after StartNewFile, because that call sets the flag back to true.
      _forceNewFile = false;      
    }

    /// <summary>
    /// True if this is the first class used for the current file. This will be true
    /// if there is only one class per generated file.
    /// </summary>
    public bool IsNewFile { get { return MaxClassesPerFile == 1 || CurrentGroupSize == 1 || _forceNewFile; } }

    /// <summary>
    /// Func to generate a file name given the parameters
    /// (GroupNumber -> In -> ClassName, where GroupNumber is -1 if there is only one class per group.)
    /// </summary>
    protected Func<int, String, String> GenerateFileName { get; private set; }
    
    /// <summary>
    /// Generate all the output files.
    /// </summary>
    public virtual void GenerateFiles() {
      // Ending the open block fixes its length and registers it in ContentBlocks. Blocks that
      // produced no text are never registered, so they produce no file.
      if (CurrentBlock != null) {
        CurrentBlock.End();
      }
      String dir = IO.Path.GetDirectoryName(Host.TemplateFile);
      foreach (Block block in ContentBlocks) {
        CurrentBlock = block;
        var fileName = IO.Path.Combine(dir, block.Name);
        // Must be set before BlockExists, because the base check tests this path.
        block.FileName = fileName;
        if (block.FileType.IsCustomizableCode() && BlockExists(block)) {
          // Existing customizable files are never overwritten. An empty FileName marks the block
          // as skipped, and the Visual Studio manager leaves such blocks out of the project
          // update.
          block.FileName = String.Empty;
        } else {
          String text = block.ToText();
          CreateFile(fileName, text, false);
        }                
      }
      // All block text has already been written out. Clearing the builder keeps it out of the
      // template's own output.
      Builder.Clear();
    }

    /// <summary>
    /// Provides a hook which allows some actions to occur after the output files have been created.
    /// </summary>
    public virtual void PostGenerateActions() {
    }

    /// <summary>
    /// Is the specified generated block.name already a file in the overall build.
    /// </summary>
    /// <param name="block"></param>
    /// <returns></returns>
    protected virtual bool BlockExists(Block block) {
      return IO.File.Exists(block.FileName);
    }

    /// <summary>
    /// The Block object containing the block that is currently being generated.
    /// </summary>
    public Block CurrentBlock { get; private set; }   

    /// <summary>
    /// Virtual method wrapper around the actual file creation code. 
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="content"></param>
    /// <param name="checkIfChanged"></param>
    protected virtual void CreateFile(String fileName, String content, bool checkIfChanged) {
      if (checkIfChanged && !IsFileContentDifferent(fileName, content)) {
        return;
      }
      IO.File.WriteAllText(fileName, content);      
    }

    /// <summary>
    /// Returns true if the given content is not identical to the current file content at the same path
    /// or if the file doesn't exist.
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="newContent"></param>
    /// <returns></returns>
    protected Boolean IsFileContentDifferent(String fileName, String newContent) {
      // A missing file counts as different.
      return !(IO.File.Exists(fileName) && IO.File.ReadAllText(fileName) == newContent);
    }

    private List<Block> ContentBlocks { get; set; }
    private bool _forceNewFile;

    /// <summary>
    /// Derived class specialized for relevant build platform.
    /// </summary>
    private class T4FileManagerForVS : T4FileManager {
      private ProjectItem _templateProjectItem;
      private HashSet<String> _projectItemMap;      

      private EnvDTE.DTE _dte;
      // Actions that can be assigned for asynchronous execution later.     
      private Action<String> _checkOutAction;
      private Action<IEnumerable<Block>> _updateProjectAction;
      private DTEHelper _dteHelper;
      private Project _linkedProject;     

      internal T4FileManagerForVS(ITextTemplatingEngineHost host, StringBuilder builder, TemplateSettings settings,
        Func<Int32, String, String> generateFileNameFunc) : base(host, builder, settings, generateFileNameFunc) {

        var hostServiceProvider = host as IServiceProvider;
        if (hostServiceProvider == null) {
          throw new ArgumentNullException("Could not obtain IServiceProvider");
        }

        _dte = (EnvDTE.DTE)hostServiceProvider.GetService(typeof(EnvDTE.DTE));
        if (_dte == null) {
          throw new ArgumentNullException("Could not obtain DTE from host");
        }

        _dteHelper = new DTEHelper((EnvDTE80.DTE2)_dte);
        _templateProjectItem = _dte.Solution.FindProjectItem(host.TemplateFile);

        _checkOutAction = fileName => _dte.SourceControl.CheckOutItem(fileName);
        _updateProjectAction = keepBlocks => UpdateProjectItem(_templateProjectItem, keepBlocks);                             
      }

      public override void GenerateFiles() {
        // Without a nested item collection under the template, nothing is written and the project
        // is not touched.
        if (_templateProjectItem.ProjectItems == null) return;
        base.GenerateFiles();
        // BeginInvoke followed at once by EndInvoke runs the update on a pool thread while this
        // thread waits. Any exception from the update is rethrown here.
        _updateProjectAction.EndInvoke(_updateProjectAction.BeginInvoke(
          ContentBlocks.Where(b => !String.IsNullOrEmpty(b.FileName)), null, null));
      }

      public override void PostGenerateActions() {
        UpdateProjectReferences();
      }

      protected override void CreateFile(String fileName, String content, bool checkIfChanged) {
        if (checkIfChanged && !IsFileContentDifferent(fileName, content)) {
          return;
        }
        CheckoutFileIfRequired(fileName);
        IO.File.WriteAllText(fileName, content);        
      }

      protected override bool BlockExists(Block block) {
        if (_projectItemMap == null) {
          // Built once per manager and then reused. Names are lowercased so the lookup ignores
          // case.
          _projectItemMap = DTE.DTEHelper.GetProjectItems(_templateProjectItem.ContainingProject, true, x => true)
            .Select(pi => pi.Name.ToLowerInvariant()).Distinct().ToHashSet();
        }
        // Matching is by file name only, so a same-named item in any folder of the project counts
        // as existing.
        return _projectItemMap.Contains(block.Name.ToLowerInvariant()) || IO.File.Exists(block.FileName);
      }

      private void UpdateProjectItem(ProjectItem templateProjectItem, IEnumerable<Block> keepBlocks) {
        var keepFileNames = new HashSet<string>(keepBlocks.Select(b => b.FileName));
        // Keys are full paths compared exactly with block.FileName. Two nested items with the same
        // path would make ToDictionary throw.
        var projectFiles = templateProjectItem.ProjectItems
            .Cast<ProjectItem>().ToDictionary(pi => pi.get_FileNames(0));

        var fileNamesToRemove = new List<string>();
        // Iterates the dictionary snapshot, so deleting items does not disturb the loop. Nested
        // items not produced in this run are deleted from the project and from disk.
        foreach (var kv in projectFiles) {
          if (!keepFileNames.Contains(kv.Key)) {
            var removalFileName = kv.Value.get_FileNames(0);
            kv.Value.Delete();
            fileNamesToRemove.Add(removalFileName);
          }
        }       

        foreach (var block in keepBlocks) {
          if (block.FileType.IsGeneratedCode()) {
            if (!projectFiles.ContainsKey(block.FileName)) {
              // Generated files are nested under the template item.
              templateProjectItem.ProjectItems.AddFromFile(block.FileName);
            }
          } else if (block.FileType.IsCustomizableCode()) {
            // Customizable files are added at the project root, not under the template.
            templateProjectItem.ContainingProject.ProjectItems.AddFromFile(block.FileName);
          }          
        }    

        // Stored for PostGenerateActions, so references are added to the linked project only after
        // GenerateFiles has run.
        _linkedProject = GenerateLinks(keepBlocks, fileNamesToRemove);
      }

      private Project GenerateLinks(IEnumerable<Block> keepBlocks, IEnumerable<String> fileNamesToRemove) {
        Project linkedProject = GetLinkedProject(keepBlocks);
        if (linkedProject == null) return null;

        // if 'Shared Code' folder found within targeted project then links are placed
        // within that folder
        ProjectItems projectItems = null;
        try {
          // Item throws when no such folder exists. The catch falls back to the project root.
          var sharedCodeProjItem = linkedProject.ProjectItems.Item("Shared Code");
          projectItems = sharedCodeProjItem.ProjectItems;
        } catch {
          projectItems = linkedProject.ProjectItems;
        }

        foreach (var block in keepBlocks.Where(b => b.FileType.IsLinked())) {
          if (linkedProject.GetProjectItemByFileName(block.FileName) == null) {
            // A same-named item placed directly in the project, rather than under a folder, is
            // removed from the project but not from disk. The link can then take its place.
            var pi = linkedProject.GetProjectItemByName(block.Name);
            if (pi != null && pi.Collection.Parent == pi.ContainingProject) {
              pi.Remove();
            }
            projectItems.AddFromFile(block.FileName);
          }
        }
        fileNamesToRemove.ForEach(fn => RemoveLinkedFile(linkedProject, fn));
        linkedProject.Save(null);
        return linkedProject;
      }

      private Project GetLinkedProject(IEnumerable<Block> keepBlocks) {
        var lpFinder = new LinkProjectFinder(_dteHelper);
        // Throws if no blocks were kept. Under the Visual Studio manager, that exception comes
        // back through EndInvoke.
        var fileName = keepBlocks.First().FileName;
        var linkedProject = lpFinder.FindAnyLinkedProject(fileName, _templateProjectItem.ContainingProject);
        return linkedProject;
      }

      private void RemoveLinkedFile(Project linkedProject, String fileName) {
        if (linkedProject == null) return;
        var projectItem = linkedProject.GetProjectItemByFileName(fileName);
        if (projectItem != null) {
          projectItem.Remove();
        }
      }

      private void UpdateProjectReferences() {
        // Add Assembly References
        Project project = _templateProjectItem.ContainingProject;
        var assemblyNames = new List<String>() { "System.Runtime.Serialization", "System.ComponentModel.DataAnnotations" };
        if (ODataEnabled) {
          assemblyNames.Add("System.Data.Services");
          assemblyNames.Add("System.Data.Services.Client");
        }

        // When no hint path is found, only the framework assemblies are referenced.
        var iboDir = DTE.PackageHelper.FindDevForceAssemblyHintPath(project, "FensaFen.DevForce.Core.*");
        if (!String.IsNullOrEmpty(iboDir)) {
          var assemblyDir = IO.Path.Combine(iboDir, @"lib\net45");
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Core.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.EntityModel.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Validation.dll"));
        }
        foreach (var assemblyName in assemblyNames) {
          AddReference(project, assemblyName);
        }

        // Add Assembly References to Linked Project
        AddRefsToLinkedProject(_linkedProject);
      }

      private void AddRefsToLinkedProject(Project linkedProject) {
        if (linkedProject == null) return;
        if (linkedProject.IsSilverlightProject()) {
          AddRefsToLinkedSLProject(linkedProject);
        } else if (linkedProject.IsWindowsStoreProject()) {
          AddRefsToLinkedMetroProject(linkedProject);
        }
      }

      private void AddRefsToLinkedSLProject(Project linkedProject) {
        var assemblyNames = new List<String>() { "System.Runtime.Serialization", 
          "System.ComponentModel.DataAnnotations", "System.Windows" };

        var iboDir = DTE.PackageHelper.FindDevForceAssemblyHintPath(linkedProject, "FensaFen.DevForce.Core.*");
        if (!String.IsNullOrEmpty(iboDir)) {
          var assemblyDir = IO.Path.Combine(iboDir, @"lib\sl50");
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Core.SL.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.EntityModel.SL.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Validation.SL.dll"));
        }
        foreach (var assemblyName in assemblyNames) {
          AddReference(linkedProject, assemblyName);
        }
      }

      private void AddRefsToLinkedMetroProject(Project linkedProject) {
        var assemblyNames = new List<String>() {  };
        var iboDir = DTE.PackageHelper.FindDevForceAssemblyHintPath(linkedProject, "FensaFen.DevForce.Core.*");
        if (!String.IsNullOrEmpty(iboDir)) {
          var assemblyDir = IO.Path.Combine(iboDir, @"lib\winrt45");
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Core.WinRT.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.EntityModel.WinRT.dll"));
          assemblyNames.Add(IO.Path.Combine(assemblyDir, "FensaFen.Validation.WinRT.dll"));
        }
        foreach (var assemblyName in assemblyNames) {
          AddReference(linkedProject, assemblyName);
        }
      }

      /// <summary>
      /// Each reference is tried separately, so one that cannot be added does not stop the rest.
      /// </summary>
      private void AddReference(Project project, string referenceName) {
        try {
          project.AddReference(referenceName);
        } catch (Exception) {
          // Intentionally ignored
        }
      }

      private void CheckoutFileIfRequired(String fileName) {
        var sc = _dte.SourceControl;
        // A check-out happens only when source control exists, the file is under it, and the file
        // is not already checked out.
        if (sc != null && sc.IsItemUnderSCC(fileName) && !sc.IsItemCheckedOut(fileName)) {
          _checkOutAction.EndInvoke(_checkOutAction.BeginInvoke(fileName, null, null));
        }
      }
    }

    /// <summary>
    /// A Block holds information about content for a particular file and will do the actual file creation.
    /// </summary>
    public class Block {
      /// <summary>
      /// _start and _length delimit this block's slice of the manager's Builder.
      /// </summary>
      private int _start, _length;

      /// <summary>
      /// Create a new Block
      /// </summary>
      /// <param name="manager"></param>
      /// <param name="name"></param>
      /// <param name="fileType"></param>
      public Block(T4FileManager manager, String name, OMFileType fileType) : this(manager, name, fileType, null) {
      }

      private Block(Block parentBlock) : this(parentBlock.Manager, parentBlock.Name, parentBlock.FileType, parentBlock) {
      }
      private Block(T4FileManager manager, String name, OMFileType fileType, Block parentBlock) {
        Manager = manager;
        Name = name;
        FileType = fileType;
        // The block covers whatever is appended to the builder from now until End.
        this._start = manager.Builder.Length;
        ParentBlock = parentBlock;
        // Only top-level blocks take the manager's header and footer. Child blocks have none,
        // which stops GetText from recursing.
        if (parentBlock == null) {
          HeaderAction = manager.HeaderAction;
          FooterAction = manager.FooterAction;
        }
        if (manager.CurrentBlock != null) {
          manager.CurrentBlock.End();
        }
        manager.CurrentBlock = this;
      }

      /// <summary>
      /// Get the text for this block.
      /// </summary>
      /// <returns></returns>
      public String ToText() {
        return GetText(HeaderAction) + GetBaseText() + GetText(FooterAction);
      }

      /// <summary>
      /// Returns true if this block is first .
      /// </summary>
      public bool IsFirst {
        get {
          // A header or footer child reports the answer for its parent. Throws if ContentBlocks is
          // empty.
          Block start = ParentBlock ?? this;
          return (start == Manager.ContentBlocks[0]);
        }
      }

      /// <summary>
      /// Set the ending index of the block.
      /// </summary>
      public void End() {
        // Only a block that already has text is a no-op here. An empty block can be ended again
        // later and measured anew.
        if (_length > 0) return;
        _length = Manager.Builder.Length - _start;
        // Child blocks and empty blocks are never registered as files.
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

        // The child starts at the builder's current end, so it captures only what the action
        // appends. This works even during GenerateFiles, when the builder already holds every
        // file's text.
        Block block = new Block(this);
        action();
        block.End();
        return block.ToText();
      }

      /// <summary>
      /// Get the T4FileManager that created this Block.
      /// </summary>
      public T4FileManager Manager {
        get;
        private set;
      }

      /// <summary>
      /// Get a ref to the parent Block
      /// </summary>
      public Block ParentBlock {
        get;
        private set;
      }

      /// <summary>
      /// Get the Block's name.
      /// </summary>
      public String Name {
        get;
        private set;
      }

      /// <summary>
      /// Get the FileName 
      /// </summary>
      public String FileName {
        get;
        internal set;
      }

      /// <summary>
      /// Get the type of file for this Block.
      /// </summary>
      public OMFileType FileType {
        get;
        private set;
      }

      /// <summary>
      /// Block specific header action which will be invoked at the start of this Block text.
      /// </summary>
      public Action HeaderAction {
        get;
        internal set;
      }

      /// <summary>
      /// Block specific footer action which will be invoked at the end of this Block text.
      /// </summary>
      public Action FooterAction {
        get;
        internal set;
      }
    }

  }

  /// <summary>
  /// Enum used to indicate what type of file header to use when generating code.
  /// </summary>
  [Flags]
  public enum OMFileType {
    /// <summary>
    /// Generated code with 'Generated by Model Designer Header' tag
    /// </summary>
    GeneratedCode = 0x0001,
    /// <summary>
    /// Customizable code no 'Generated by Model Designer' tag
    /// </summary>
    CustomizableCode = 0x0002,
    NonLinked = 0x0004,
    NonLinkedCustomizableCode = CustomizableCode | NonLinked,
  }

}
