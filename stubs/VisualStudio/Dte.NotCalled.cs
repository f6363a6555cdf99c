// Stand-in for Visual Studio's automation model: the members of the EnvDTE/VSLangProj interfaces that neither
// the Object Mapper nor its DTE helper call. Each throws NotSupportedException. (Written out from the interfaces.)
using System;

namespace VisualStudio.StandIn {
  partial class Dte : global::EnvDTE80.DTE2 {
    /// <summary>
    /// Every explicit DTE2 member in this block throws the exception from Dte.NotCalled, where
    /// Visual Studio would report IDE state or carry out the call.
    /// </summary>
    string global::EnvDTE80.DTE2.Name { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.DTE2.FileName { get { throw Dte.NotCalled(); } }
    object global::EnvDTE80.DTE2.CommandBars { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Windows global::EnvDTE80.DTE2.Windows { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Events global::EnvDTE80.DTE2.Events { get { throw Dte.NotCalled(); } }
    global::EnvDTE.AddIns global::EnvDTE80.DTE2.AddIns { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Window global::EnvDTE80.DTE2.MainWindow { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Window global::EnvDTE80.DTE2.ActiveWindow { get { throw Dte.NotCalled(); } }
    global::EnvDTE.vsDisplay global::EnvDTE80.DTE2.DisplayMode { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Commands global::EnvDTE80.DTE2.Commands { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Properties global::EnvDTE80.DTE2.get_Properties(string Category, string Page) { throw Dte.NotCalled(); }
    string global::EnvDTE80.DTE2.CommandLineArguments { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.DTE2.get_IsOpenFile(string ViewKind, string FileName) { throw Dte.NotCalled(); }
    global::EnvDTE.DTE global::EnvDTE80.DTE2.DTE { get { throw Dte.NotCalled(); } }
    global::EnvDTE.WindowConfigurations global::EnvDTE80.DTE2.WindowConfigurations { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Documents global::EnvDTE80.DTE2.Documents { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Document global::EnvDTE80.DTE2.ActiveDocument { get { throw Dte.NotCalled(); } }
    global::EnvDTE.StatusBar global::EnvDTE80.DTE2.StatusBar { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.DTE2.FullName { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.DTE2.UserControl { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.ObjectExtenders global::EnvDTE80.DTE2.ObjectExtenders { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Find global::EnvDTE80.DTE2.Find { get { throw Dte.NotCalled(); } }
    global::EnvDTE.vsIDEMode global::EnvDTE80.DTE2.Mode { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ItemOperations global::EnvDTE80.DTE2.ItemOperations { get { throw Dte.NotCalled(); } }
    global::EnvDTE.UndoContext global::EnvDTE80.DTE2.UndoContext { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Macros global::EnvDTE80.DTE2.Macros { get { throw Dte.NotCalled(); } }
    object global::EnvDTE80.DTE2.ActiveSolutionProjects { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE80.DTE2.MacrosIDE { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.DTE2.RegistryRoot { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE80.DTE2.Application { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ContextAttributes global::EnvDTE80.DTE2.ContextAttributes { get { throw Dte.NotCalled(); } }
    global::EnvDTE.SourceControl global::EnvDTE80.DTE2.SourceControl { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.DTE2.SuppressUI { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Debugger global::EnvDTE80.DTE2.Debugger { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.DTE2.Edition { get { throw Dte.NotCalled(); } }
    global::EnvDTE80.ToolWindows global::EnvDTE80.DTE2.ToolWindows { get { throw Dte.NotCalled(); } }
    /// <summary>
    /// Quit throws here instead of closing the IDE as Visual Studio does.
    /// </summary>
    void global::EnvDTE80.DTE2.Quit() { throw Dte.NotCalled(); }
    object global::EnvDTE80.DTE2.GetObject(string Name) { throw Dte.NotCalled(); }
    global::EnvDTE.Window global::EnvDTE80.DTE2.OpenFile(string ViewKind, string FileName) { throw Dte.NotCalled(); }
    void global::EnvDTE80.DTE2.ExecuteCommand(string CommandName, string CommandArgs) { throw Dte.NotCalled(); }
    global::EnvDTE.wizardResult global::EnvDTE80.DTE2.LaunchWizard(string VSZFile, ref object[] ContextParams) { throw Dte.NotCalled(); }
    string global::EnvDTE80.DTE2.SatelliteDllPath(string Path, string Name) { throw Dte.NotCalled(); }
    global::System.UInt32 global::EnvDTE80.DTE2.GetThemeColor(global::EnvDTE80.vsThemeColors Element) { throw Dte.NotCalled(); }
    /// <summary>
    /// The DTE members repeat the DTE2 set and throw the same way, so a caller fails alike through
    /// either interface.
    /// </summary>
    string global::EnvDTE.DTE.Name { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.DTE.FileName { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.DTE.CommandBars { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Windows global::EnvDTE.DTE.Windows { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Events global::EnvDTE.DTE.Events { get { throw Dte.NotCalled(); } }
    global::EnvDTE.AddIns global::EnvDTE.DTE.AddIns { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Window global::EnvDTE.DTE.MainWindow { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Window global::EnvDTE.DTE.ActiveWindow { get { throw Dte.NotCalled(); } }
    global::EnvDTE.vsDisplay global::EnvDTE.DTE.DisplayMode { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Commands global::EnvDTE.DTE.Commands { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Properties global::EnvDTE.DTE.get_Properties(string Category, string Page) { throw Dte.NotCalled(); }
    string global::EnvDTE.DTE.CommandLineArguments { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.DTE.get_IsOpenFile(string ViewKind, string FileName) { throw Dte.NotCalled(); }
    global::EnvDTE.DTE global::EnvDTE.DTE.DTE { get { throw Dte.NotCalled(); } }
    global::EnvDTE.WindowConfigurations global::EnvDTE.DTE.WindowConfigurations { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Documents global::EnvDTE.DTE.Documents { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Document global::EnvDTE.DTE.ActiveDocument { get { throw Dte.NotCalled(); } }
    global::EnvDTE.StatusBar global::EnvDTE.DTE.StatusBar { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.DTE.FullName { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.DTE.UserControl { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.ObjectExtenders global::EnvDTE.DTE.ObjectExtenders { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Find global::EnvDTE.DTE.Find { get { throw Dte.NotCalled(); } }
    global::EnvDTE.vsIDEMode global::EnvDTE.DTE.Mode { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ItemOperations global::EnvDTE.DTE.ItemOperations { get { throw Dte.NotCalled(); } }
    global::EnvDTE.UndoContext global::EnvDTE.DTE.UndoContext { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Macros global::EnvDTE.DTE.Macros { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.DTE.ActiveSolutionProjects { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.DTE.MacrosIDE { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.DTE.RegistryRoot { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.DTE.Application { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ContextAttributes global::EnvDTE.DTE.ContextAttributes { get { throw Dte.NotCalled(); } }
    global::EnvDTE.SourceControl global::EnvDTE.DTE.SourceControl { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.DTE.SuppressUI { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Debugger global::EnvDTE.DTE.Debugger { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.DTE.Edition { get { throw Dte.NotCalled(); } }
    void global::EnvDTE.DTE.Quit() { throw Dte.NotCalled(); }
    object global::EnvDTE.DTE.GetObject(string Name) { throw Dte.NotCalled(); }
    global::EnvDTE.Window global::EnvDTE.DTE.OpenFile(string ViewKind, string FileName) { throw Dte.NotCalled(); }
    void global::EnvDTE.DTE.ExecuteCommand(string CommandName, string CommandArgs) { throw Dte.NotCalled(); }
    global::EnvDTE.wizardResult global::EnvDTE.DTE.LaunchWizard(string VSZFile, ref object[] ContextParams) { throw Dte.NotCalled(); }
    string global::EnvDTE.DTE.SatelliteDllPath(string Path, string Name) { throw Dte.NotCalled(); }
  }
  partial class VsGlobals : global::EnvDTE.Globals {
    /// <summary>
    /// These Globals members throw; Visual Studio returns the owning object and the stored variable
    /// names.
    /// </summary>
    global::EnvDTE.DTE global::EnvDTE.Globals.DTE { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Globals.Parent { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Globals.VariableNames { get { throw Dte.NotCalled(); } }
  }
  partial class VsSelectedItems : global::EnvDTE.SelectedItems {
    global::EnvDTE.DTE global::EnvDTE.SelectedItems.Parent { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.SelectedItems.DTE { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.SelectedItems.MultiSelect { get { throw Dte.NotCalled(); } }
    global::EnvDTE.SelectionContainer global::EnvDTE.SelectedItems.SelectionContainer { get { throw Dte.NotCalled(); } }
  }
  partial class VsSolution : global::EnvDTE80.Solution2 {
    /// <summary>
    /// Solution2 and _Solution members throw alike; Visual Studio reports the solution's file name,
    /// open state and saved and dirty flags.
    /// </summary>
    global::EnvDTE.Properties global::EnvDTE80.Solution2.Properties { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.Solution2.IsDirty { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    string global::EnvDTE80.Solution2.FullName { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.Solution2.Saved { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Globals global::EnvDTE80.Solution2.Globals { get { throw Dte.NotCalled(); } }
    global::EnvDTE.AddIns global::EnvDTE80.Solution2.AddIns { get { throw Dte.NotCalled(); } }
    object global::EnvDTE80.Solution2.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.Solution2.ExtenderCATID { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE80.Solution2.IsOpen { get { throw Dte.NotCalled(); } }
    global::EnvDTE.SolutionBuild global::EnvDTE80.Solution2.SolutionBuild { get { throw Dte.NotCalled(); } }
    string global::EnvDTE80.Solution2.get_TemplatePath(string projectType) { throw Dte.NotCalled(); }
    object global::EnvDTE80.Solution2.get_Extender(string extenderName) { throw Dte.NotCalled(); }
    void global::EnvDTE80.Solution2.Create(string Destination, string Name) { throw Dte.NotCalled(); }
    string global::EnvDTE80.Solution2.ProjectItemsTemplatePath(string ProjectKind) { throw Dte.NotCalled(); }
    global::EnvDTE.Project global::EnvDTE80.Solution2.AddSolutionFolder(string Name) { throw Dte.NotCalled(); }
    string global::EnvDTE80.Solution2.GetProjectItemTemplate(string TemplateName, string Language) { throw Dte.NotCalled(); }
    global::EnvDTE.Properties global::EnvDTE._Solution.Properties { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE._Solution.IsDirty { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    string global::EnvDTE._Solution.get_TemplatePath(string ProjectType) { throw Dte.NotCalled(); }
    string global::EnvDTE._Solution.FullName { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE._Solution.Saved { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Globals global::EnvDTE._Solution.Globals { get { throw Dte.NotCalled(); } }
    global::EnvDTE.AddIns global::EnvDTE._Solution.AddIns { get { throw Dte.NotCalled(); } }
    object global::EnvDTE._Solution.get_Extender(string ExtenderName) { throw Dte.NotCalled(); }
    object global::EnvDTE._Solution.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::EnvDTE._Solution.ExtenderCATID { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE._Solution.IsOpen { get { throw Dte.NotCalled(); } }
    global::EnvDTE.SolutionBuild global::EnvDTE._Solution.SolutionBuild { get { throw Dte.NotCalled(); } }
    void global::EnvDTE._Solution.Create(string Destination, string Name) { throw Dte.NotCalled(); }
    string global::EnvDTE._Solution.ProjectItemsTemplatePath(string ProjectKind) { throw Dte.NotCalled(); }
  }
  partial class VsSolution : global::EnvDTE.Solution { }
  partial class VsProjects : global::EnvDTE.Projects {
    global::EnvDTE.DTE global::EnvDTE.Projects.Parent { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.Projects.DTE { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Properties global::EnvDTE.Projects.Properties { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.Projects.Kind { get { throw Dte.NotCalled(); } }
  }
  partial class VsProject : global::EnvDTE.Project {
    /// <summary>
    /// Project members throw here, Delete and SaveAs included, rather than acting on the project as
    /// Visual Studio does.
    /// </summary>
    bool global::EnvDTE.Project.IsDirty { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.Projects global::EnvDTE.Project.Collection { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.Project.Kind { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Project.get_Extender(string ExtenderName) { throw Dte.NotCalled(); }
    object global::EnvDTE.Project.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.Project.ExtenderCATID { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.Project.Saved { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.ConfigurationManager global::EnvDTE.Project.ConfigurationManager { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Globals global::EnvDTE.Project.Globals { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ProjectItem global::EnvDTE.Project.ParentProjectItem { get { throw Dte.NotCalled(); } }
    global::EnvDTE.CodeModel global::EnvDTE.Project.CodeModel { get { throw Dte.NotCalled(); } }
    void global::EnvDTE.Project.SaveAs(string NewFileName) { throw Dte.NotCalled(); }
    void global::EnvDTE.Project.Delete() { throw Dte.NotCalled(); }
  }
  partial class VsProjectItems : global::EnvDTE.ProjectItems {
    global::EnvDTE.DTE global::EnvDTE.ProjectItems.DTE { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.ProjectItems.Kind { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ProjectItem global::EnvDTE.ProjectItems.AddFromTemplate(string FileName, string Name) { throw Dte.NotCalled(); }
    global::EnvDTE.ProjectItem global::EnvDTE.ProjectItems.AddFromDirectory(string Directory) { throw Dte.NotCalled(); }
    global::EnvDTE.ProjectItem global::EnvDTE.ProjectItems.AddFolder(string Name, string Kind) { throw Dte.NotCalled(); }
    global::EnvDTE.ProjectItem global::EnvDTE.ProjectItems.AddFromFileCopy(string FilePath) { throw Dte.NotCalled(); }
  }
  partial class VsProjectItem : global::EnvDTE.ProjectItem {
    /// <summary>
    /// ProjectItem members throw; Visual Studio opens, saves and describes the item.
    /// </summary>
    bool global::EnvDTE.ProjectItem.IsDirty { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.ProjectItem.DTE { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.ProjectItem.Kind { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.ProjectItem.get_IsOpen(string ViewKind) { throw Dte.NotCalled(); }
    object global::EnvDTE.ProjectItem.Object { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.ProjectItem.get_Extender(string ExtenderName) { throw Dte.NotCalled(); }
    object global::EnvDTE.ProjectItem.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::EnvDTE.ProjectItem.ExtenderCATID { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.ProjectItem.Saved { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.ConfigurationManager global::EnvDTE.ProjectItem.ConfigurationManager { get { throw Dte.NotCalled(); } }
    global::EnvDTE.FileCodeModel global::EnvDTE.ProjectItem.FileCodeModel { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Document global::EnvDTE.ProjectItem.Document { get { throw Dte.NotCalled(); } }
    bool global::EnvDTE.ProjectItem.SaveAs(string NewFileName) { throw Dte.NotCalled(); }
    global::EnvDTE.Window global::EnvDTE.ProjectItem.Open(string ViewKind) { throw Dte.NotCalled(); }
    void global::EnvDTE.ProjectItem.ExpandView() { throw Dte.NotCalled(); }
    void global::EnvDTE.ProjectItem.Save(string FileName) { throw Dte.NotCalled(); }
  }
  partial class VsProperties : global::EnvDTE.Properties {
    object global::EnvDTE.Properties.Application { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Properties.Parent { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.Properties.DTE { get { throw Dte.NotCalled(); } }
  }
  partial class VsProperty : global::EnvDTE.Property {
    object global::EnvDTE.Property.get_IndexedValue(object Index1, object Index2, object Index3, object Index4) { throw Dte.NotCalled(); }
    void global::EnvDTE.Property.set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object value) { throw Dte.NotCalled(); }
    short global::EnvDTE.Property.NumIndices { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Property.Application { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Properties global::EnvDTE.Property.Parent { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Properties global::EnvDTE.Property.Collection { get { throw Dte.NotCalled(); } }
    object global::EnvDTE.Property.Object { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::EnvDTE.Property.DTE { get { throw Dte.NotCalled(); } }
  }
  partial class VsVSProject : global::VSLangProj.VSProject {
    /// <summary>
    /// VSProject members throw, Refresh and Exec included, instead of acting on the project.
    /// </summary>
    global::VSLangProj.BuildManager global::VSLangProj.VSProject.BuildManager { get { throw Dte.NotCalled(); } }
    global::EnvDTE.DTE global::VSLangProj.VSProject.DTE { get { throw Dte.NotCalled(); } }
    string global::VSLangProj.VSProject.TemplatePath { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj.VSProject.WorkOffline { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::VSLangProj.Imports global::VSLangProj.VSProject.Imports { get { throw Dte.NotCalled(); } }
    global::VSLangProj.VSProjectEvents global::VSLangProj.VSProject.Events { get { throw Dte.NotCalled(); } }
    global::EnvDTE.ProjectItem global::VSLangProj.VSProject.CreateWebReferencesFolder() { throw Dte.NotCalled(); }
    void global::VSLangProj.VSProject.Refresh() { throw Dte.NotCalled(); }
    void global::VSLangProj.VSProject.CopyProject(string bstrDestFolder, string bstrDestUNCPath, global::VSLangProj.prjCopyProjectOption copyProjectOption, string bstrUsername, string bstrPassword) { throw Dte.NotCalled(); }
    void global::VSLangProj.VSProject.Exec(global::VSLangProj.prjExecCommand command, int bSuppressUI, object varIn, out object pVarOut) { throw Dte.NotCalled(); }
    void global::VSLangProj.VSProject.GenerateKeyPairFiles(string strPublicPrivateFile, string strPublicOnlyFile) { throw Dte.NotCalled(); }
    string global::VSLangProj.VSProject.GetUniqueFilename(object pDispatch, string bstrRoot, string bstrDesiredExt) { throw Dte.NotCalled(); }
  }
  partial class VsReferences : global::VSLangProj.References {
    global::EnvDTE.DTE global::VSLangProj.References.DTE { get { throw Dte.NotCalled(); } }
    object global::VSLangProj.References.Parent { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Project global::VSLangProj.References.ContainingProject { get { throw Dte.NotCalled(); } }
    global::VSLangProj.Reference global::VSLangProj.References.Find(string bstrIdentity) { throw Dte.NotCalled(); }
    global::VSLangProj.Reference global::VSLangProj.References.AddActiveX(string bstrTypeLibGuid, int lMajorVer, int lMinorVer, int lLocaleId, string bstrWrapperTool) { throw Dte.NotCalled(); }
  }
  partial class VsReference : global::VSLangProj80.Reference3 {
    /// <summary>
    /// Reference3, Reference2 and Reference members all throw, version numbers and Remove included,
    /// where Visual Studio describes or removes the reference.
    /// </summary>
    global::EnvDTE.DTE global::VSLangProj80.Reference3.DTE { get { throw Dte.NotCalled(); } }
    global::VSLangProj.References global::VSLangProj80.Reference3.Collection { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Project global::VSLangProj80.Reference3.ContainingProject { get { throw Dte.NotCalled(); } }
    global::VSLangProj.prjReferenceType global::VSLangProj80.Reference3.Type { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.Identity { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.Description { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.Culture { get { throw Dte.NotCalled(); } }
    int global::VSLangProj80.Reference3.MajorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj80.Reference3.MinorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj80.Reference3.RevisionNumber { get { throw Dte.NotCalled(); } }
    int global::VSLangProj80.Reference3.BuildNumber { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj80.Reference3.StrongName { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj80.Reference3.CopyLocal { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    object global::VSLangProj80.Reference3.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.ExtenderCATID { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.RuntimeVersion { get { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.SubType { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    bool global::VSLangProj80.Reference3.Isolated { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    string global::VSLangProj80.Reference3.Aliases { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    global::System.UInt32 global::VSLangProj80.Reference3.RefType { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj80.Reference3.AutoReferenced { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj80.Reference3.Resolved { get { throw Dte.NotCalled(); } }
    void global::VSLangProj80.Reference3.Remove() { throw Dte.NotCalled(); }
    object global::VSLangProj80.Reference3.get_Extender(string extenderName) { throw Dte.NotCalled(); }
    global::EnvDTE.DTE global::VSLangProj2.Reference2.DTE { get { throw Dte.NotCalled(); } }
    global::VSLangProj.References global::VSLangProj2.Reference2.Collection { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Project global::VSLangProj2.Reference2.ContainingProject { get { throw Dte.NotCalled(); } }
    global::VSLangProj.prjReferenceType global::VSLangProj2.Reference2.Type { get { throw Dte.NotCalled(); } }
    string global::VSLangProj2.Reference2.Identity { get { throw Dte.NotCalled(); } }
    string global::VSLangProj2.Reference2.Description { get { throw Dte.NotCalled(); } }
    string global::VSLangProj2.Reference2.Culture { get { throw Dte.NotCalled(); } }
    int global::VSLangProj2.Reference2.MajorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj2.Reference2.MinorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj2.Reference2.RevisionNumber { get { throw Dte.NotCalled(); } }
    int global::VSLangProj2.Reference2.BuildNumber { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj2.Reference2.StrongName { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj2.Reference2.CopyLocal { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    object global::VSLangProj2.Reference2.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::VSLangProj2.Reference2.ExtenderCATID { get { throw Dte.NotCalled(); } }
    string global::VSLangProj2.Reference2.RuntimeVersion { get { throw Dte.NotCalled(); } }
    void global::VSLangProj2.Reference2.Remove() { throw Dte.NotCalled(); }
    object global::VSLangProj2.Reference2.get_Extender(string extenderName) { throw Dte.NotCalled(); }
    global::EnvDTE.DTE global::VSLangProj.Reference.DTE { get { throw Dte.NotCalled(); } }
    global::VSLangProj.References global::VSLangProj.Reference.Collection { get { throw Dte.NotCalled(); } }
    global::EnvDTE.Project global::VSLangProj.Reference.ContainingProject { get { throw Dte.NotCalled(); } }
    global::VSLangProj.prjReferenceType global::VSLangProj.Reference.Type { get { throw Dte.NotCalled(); } }
    string global::VSLangProj.Reference.Identity { get { throw Dte.NotCalled(); } }
    string global::VSLangProj.Reference.Description { get { throw Dte.NotCalled(); } }
    string global::VSLangProj.Reference.Culture { get { throw Dte.NotCalled(); } }
    int global::VSLangProj.Reference.MajorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj.Reference.MinorVersion { get { throw Dte.NotCalled(); } }
    int global::VSLangProj.Reference.RevisionNumber { get { throw Dte.NotCalled(); } }
    int global::VSLangProj.Reference.BuildNumber { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj.Reference.StrongName { get { throw Dte.NotCalled(); } }
    bool global::VSLangProj.Reference.CopyLocal { get { throw Dte.NotCalled(); } set { throw Dte.NotCalled(); } }
    object global::VSLangProj.Reference.get_Extender(string ExtenderName) { throw Dte.NotCalled(); }
    object global::VSLangProj.Reference.ExtenderNames { get { throw Dte.NotCalled(); } }
    string global::VSLangProj.Reference.ExtenderCATID { get { throw Dte.NotCalled(); } }
    void global::VSLangProj.Reference.Remove() { throw Dte.NotCalled(); }
  }
}
