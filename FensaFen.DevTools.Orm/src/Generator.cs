/*
 * Generates an ORM code project inside Visual Studio through EnvDTE from an OrmRoot mapping.
 * Generate stores the UI mode and the AppHelper flag in fields, and every later step reads them.
 * BuildProject first opens or creates the project and checks which files must be made writable or
 * changed to partial classes. It then runs a worker that removes stale project items, renders
 * embedded templates into files, adds the files tagged with a key, and updates service references.
 * Finally it adds assembly references and saves. Generated items carry an "Orm:User:" or
 * "Orm:Auto:" key plus the root's Guid in their CustomToolNamespace property, and later runs use
 * this key to decide what to remove.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using EnvDTE;
using FensaFen.DevTools.DTE;
using FensaFen.UI.WinForms;
using FensaFen.DevTools.Orm;
using FensaFen.Rdb;
using FensaFen.Util;
using FensaFen.Util.TemplateEngine;
using VSLangProj;
using FensaFen;
using System.Collections;

namespace FensaFen.DevTools.Orm {
  public class Generator  {

    /// <summary>
    /// Template base names are combined in GetTemplate with a language suffix and TemplateSuffix to
    /// form an embedded resource name, e.g. "Entity" + "_" + suffix + ".template".
    /// </summary>
    const string ClassTemplateFileBase = "Entity";
    const string BaseClassTemplateFileBase = "EntityBaseclass";
    const string InitializerFileBase = "Initializer";
    const string TemplateSuffix = ".template";

    const string ServiceTemplateFileBase = "ServiceFile";

    /// <summary>
    /// The published service file is named from the service name plus one of these suffixes, chosen
    /// in GenerateWebPublishingFiles by the WebPublishing option.
    /// </summary>
    const string WebServiceFileBase = "WebService";
    const string WebServiceSuffix = "asmx";
    const string WcfServiceFileBase = "WcfService";
    const string WcfServiceSuffix = "svc";
    
    /// <summary>
    /// The DTE helper is used for every solution, project, item and reference operation in this
    /// class.
    /// </summary>
    public Generator(DTEHelper pDTEHelper) {
    mDTEHelper = pDTEHelper;
    }

    /// <summary>
    /// Both options are stored in fields before BuildProject runs, because prompts, error boxes and
    /// the choice of worker path all read them. Any mode other than None shows a wait cursor on the
    /// main form for the whole build.
    /// </summary>
    public void Generate(OrmRoot pRoot, OrmUIType pUIType, bool pShouldGenerateAppHelper) {

      this.mUIType = pUIType;
      this.mShouldGenerateAppHelper = pShouldGenerateAppHelper;

      if (this.mUIType == OrmUIType.None) {
        BuildProject(pRoot);
      } else {
        Control ctrl = GlobalUI.MainForm;
        using (new WaitCursor(ctrl)) {
          BuildProject(pRoot);
        }
      }
    }

    /// <summary>
    /// The order of steps matters. InitProject may close or open the solution before ProjectStruct
    /// maps the existing files. ValidateOkToBuild must fill the fixup list before anything is
    /// generated.
    /// </summary>
    private void BuildProject(OrmRoot pRoot) {

      Project project = InitProject(pRoot);

      ProjectStruct projectStruct = 
        new ProjectStruct(Path.GetDirectoryName(pRoot.FileName), pRoot.CurrentDotNetLanguage);
      projectStruct.InitializeFileMap(project);

      // The read-only files are cleared for the build and set read-only again in the finally
      // block, so they are restored even when generation throws or is cancelled.
      IList<string> readOnlyFileNames = ValidateOkToBuild(pRoot, projectStruct);

      try {
        ToggleReadOnly(readOnlyFileNames, false);

        Project appHelperProject = GenerateAppHelper(pRoot, project);
        // A stale exception from an earlier run is cleared here, so the check after
        // BackgroundWorkerForm.Start reflects only this run.
        pRoot.Exception = null;

        // When the UI type is not the enum's default value, the worker runs directly on this call
        // with a proxy that wraps no helper. Otherwise it runs through BackgroundWorkerForm with a
        // progress dialog.
        if (this.mUIType != default(OrmUIType)) {
          mBackgroundProxy = new BackgroundHelperProxy(null);
          BuildProjectWorker(project, pRoot, projectStruct);
        } else {
          // The argument array order (project, root, projectStruct) must match the unpacking in
          // BuildProjectAsync.
          bool success = BackgroundWorkerForm.Start("Building project...",
            new BackgroundWorkerForm.DoWorkCallback(BuildProjectAsync),
            new object[] { project, pRoot, projectStruct });
          // BuildProjectAsync stores failures on the root instead of letting them leave the
          // callback. They are rethrown here, and checked before the success flag so that a real
          // error takes precedence over a cancellation.
          if (pRoot.Exception != null) throw pRoot.Exception;
          if (!success)
            throw new OrmGeneratorException("Cancelled", true);
        }

        // The proxy is only meaningful while the worker runs, and the methods called after this
        // point do not use it.
        mBackgroundProxy = null;

        UpdateReferences(pRoot, project, appHelperProject);
        project.Save();

        // An empty solution file name means the solution has never been saved. It is then saved in
        // the mapping file's folder under the project's name.
        if (this.mDTEHelper.Solution.FileName.Length == 0) {
          var solutionDir = Path.GetDirectoryName(pRoot.FileName);
          this.mDTEHelper.SaveSolutionAs(solutionDir, project.Name, true);
        }
      } finally {
        ToggleReadOnly(readOnlyFileNames, true);
      }
    }

    /// <summary>
    /// Each file is handled on its own. A name that appears twice is harmless, because every toggle
    /// only sets or clears the same bit.
    /// </summary>
    private void ToggleReadOnly(IList<string> fileNames, bool shouldBeReadOnly) {
      foreach (var fileName in fileNames) {
        ToggleReadOnly(fileName, shouldBeReadOnly);
      }

    }

    /// <summary>
    /// Files that do not exist are skipped. Only the ReadOnly bit changes, and all other attributes
    /// are kept.
    /// </summary>
    private void ToggleReadOnly(string fileName, bool shouldBeReadOnly) {
      if (!File.Exists(fileName)) return;
      FileAttributes attrs = File.GetAttributes(fileName);

      if (shouldBeReadOnly) {
        attrs = attrs | FileAttributes.ReadOnly;
      } else {
        attrs = attrs & (~FileAttributes.ReadOnly);
      }
      File.SetAttributes(fileName, attrs);

    }

    private IList<string> ValidateOkToBuild(OrmRoot pRoot, ProjectStruct pProjectStruct) {
      // FileFixupList has to be set before GetUnwritableFileNames runs, because that method adds
      // stub files to the list only when they are in the fixup list.
      pProjectStruct.FileFixupList = GetStubFilesNeedingModification(pRoot, pProjectStruct);
      IList<string> readOnlyFileNames = GetUnwritableFileNames(pRoot, pProjectStruct);
      if (pProjectStruct.FileFixupList.Count > 0) {
        var msg = @"The following final class files must be modified to add the 'partial' keyword to each class declaration.";
        msg += "These files must all be writable.\n\nContinue?\n\n";
        msg += CollectionFns.ToString(pProjectStruct.FileFixupList, ", ");

        // Only in UI mode is the user asked. Answering anything other than Yes aborts the build.
        // With OrmUIType.None the fixup goes ahead without asking.
        if (mUIType != OrmUIType.None)
          if (MessageBox.Show(GlobalUI.MainForm, msg, "File Fixup Needed",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            throw new OrmGeneratorException("File fixup cancelled");
      }
      return readOnlyFileNames;
    }

    /// <summary>
    /// Returns the project that will hold the generated code. It reuses a project file found in the
    /// mapping file's folder, or creates "&lt;mapping name&gt;.&lt;language extension&gt;" there.
    /// Declining either prompt throws.
    /// </summary>
    private Project InitProject(OrmRoot pRoot) {
      var projectDirectory = Path.GetDirectoryName(pRoot.FileName);
      // project being replaced
      if (this.mUIType != default(OrmUIType))
        this.mDTEHelper.Solution.Close(false);

      // No saved solution is open, so a solution named after the mapping file in the same folder
      // is opened if it exists. Otherwise the project is added to the current unsaved solution.
      if (this.mDTEHelper.Solution.FileName.Length == 0) {
        // need to open a solution we might need to use.
        var solutionFileName = Path.GetFileNameWithoutExtension(pRoot.FileName) + ".sln";
        var solutionPath = Path.Combine(projectDirectory, solutionFileName);
        if (File.Exists(solutionPath)) {
          this.mDTEHelper.Solution.Open(solutionPath);
        }
      }

      Project project;

      // open or create project to hold all ORM produced classes.
      var projectFileName = DTEHelper.FindProjectFileName(projectDirectory);
      if (projectFileName.Length > 0) {
        // project file already exists - is it available
        AskUpdate(projectFileName);
        // Any failure from AddProject is reported as a name clash. In UI mode a warning box is
        // shown before the exception is thrown.
        try {
          project = this.mDTEHelper.AddProject(projectFileName);
        } catch (Exception) {
          var msg = string.Format("The project '{0}' cannot be added to the current solution " +
            " because a project with the same name or project filename already exists in the solution.",
            projectFileName);
          throw CreateError("Unable to add project", msg);
        }
      } else {
        // project file doesn't exist - create it.
        var projectName = Path.GetFileNameWithoutExtension(pRoot.FileName);
        projectFileName = Path.Combine(projectDirectory,
          projectName + "."
          + DTEHelper.GetProjectExtension(pRoot.CurrentDotNetLanguage));
        AskCreate(projectFileName);
        project = this.mDTEHelper.CreateProject(projectDirectory, projectName, pRoot.CurrentDotNetLanguage, false);
      }
      return project;
    }

    /// <summary>
    /// The prompt wording depends on whether the project still has to be added to the solution.
    /// Answering No throws an exception with no title and no message, so CreateError shows no box.
    /// </summary>
    private void AskUpdate(string pProjectFileName) {
      if (this.mUIType == OrmUIType.None) return;
      string msg;

      if (!this.mDTEHelper.IsProjectInSolution(pProjectFileName)) {
        msg = " and add it to the current solution.";
      } else {
        msg = ".";
      }
      var result = MessageBox.Show(GlobalUI.MainForm,
        "This will update the following project" + msg + "\n\n\t" + pProjectFileName
          + "\n\nDo you want to continue?", "Update Project",
        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      // The main form is repainted so the area under the closed dialog does not stay blank during
      // the long build that follows.
      GlobalUI.MainForm.Refresh();
      if (result == DialogResult.No)
        throw CreateError(null, null);
    }

    /// <summary>
    /// Works the same as AskUpdate, for a project that does not exist yet. It returns at once when
    /// there is no UI.
    /// </summary>
    public void AskCreate(string pProjectFileName) {
      if (this.mUIType == OrmUIType.None) return;
      var result = MessageBox.Show(GlobalUI.MainForm,
        "This will create the following new project and add it to the current solution\n\n\t" + pProjectFileName
          + "\n\nDo you want to continue?", "Create New Project",
        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      GlobalUI.MainForm.Refresh();
      if (result == DialogResult.No)
        throw CreateError(null, null);
    }


    /// <summary>
    /// This is the BackgroundWorkerForm callback. It installs a proxy around the supplied helper so
    /// the worker's progress and cancellation checks reach the dialog. Any exception is kept on the
    /// root for BuildProject to rethrow.
    /// </summary>
    private void BuildProjectAsync(object pArgs, BackgroundHelper pBackgroundHelper) {
      mBackgroundProxy = new BackgroundHelperProxy( pBackgroundHelper);

      object[] args = pArgs as object[];
      Project project = args[0] as Project;
      OrmRoot root = args[1] as OrmRoot;
      ProjectStruct projectStruct = args[2] as ProjectStruct;

      try {
        BuildProjectWorker(project, root, projectStruct);
      } catch (Exception e) {
        root.Exception = e;
      }
    }

    /// <summary>
    /// Each phase sets CurrentProcessMaxPercent before it runs, so its progress fills the band up
    /// to that mark: removal to 25, generation to 70, adding items to 98, and references to 100.
    /// </summary>
    private void BuildProjectWorker(Project pProject, OrmRoot pRoot, ProjectStruct pProjectStruct) {
      if (pProject != null) {
        mBackgroundProxy.CurrentProcessMaxPercent = 25;
        RemoveOldProjectItems(pRoot, pProject, pProjectStruct);
      }

      mBackgroundProxy.CurrentProcessMaxPercent = 70;
      GenerateFiles(pRoot, pProjectStruct);

      mBackgroundProxy.CurrentProcessMaxPercent = 98;
      AddProjectItems(pRoot, pProject, pProjectStruct);

      mBackgroundProxy.CurrentProcessMaxPercent = 100;
      UpdateWebReferences(pRoot, pProject, pProjectStruct);

      mBackgroundProxy.CurrentProgress = 100;
      mBackgroundProxy.ReportAndCheckProgress("Generation completed");
    }

    /// <summary>
    /// Each top-level item counts as one progress step. Nested items are handled by recursion
    /// inside that step.
    /// </summary>
    private void RemoveOldProjectItems(OrmRoot pRoot, Project pProject, ProjectStruct pProjectStruct) {
      if (pProject == null) return;
      int projectItemCount = pProject.ProjectItems.Count;
      if (projectItemCount == 0) return;
      mBackgroundProxy.CurrentProcessCount = projectItemCount;
      List<MetaEntity> metaEntities = pRoot.ChangedMetaEntities;

      foreach (ProjectItem projectItem in pProject.ProjectItems) {
        mBackgroundProxy.ReportAndCheckProgress("Removing project items");
        RemoveOldProjectItem(pRoot, projectItem, pProjectStruct, metaEntities);
      }
    }

    /// <summary>
    /// Recursively removes stale project items marked with an Orm Key.
    /// </summary>
    /// <param name="pProjectItem"></param>
    private void RemoveOldProjectItem(OrmRoot pRoot, ProjectItem pProjectItem, ProjectStruct pProjectStruct, 
        List<MetaEntity> pChangedEntityList) {

      // Children are visited before their parent, so nested items such as a DataRow file under its
      // stub are decided before the parent can be removed.
      foreach (ProjectItem child in pProjectItem.ProjectItems) {
        RemoveOldProjectItem(pRoot, child, pProjectStruct, pChangedEntityList);
      }
      string key = GetProjectItemKey(pProjectItem);
      // some other tool added this item to the project ... don't mess with it
      if (!IsValidKey(key)) return;

      // if it is in the project with an Orm Key but it is not the current key then it is stale.
      if (IsCurrentKey(pRoot, key)) return;

      pProjectStruct.UpdateFilePath(pProjectItem);
      string itemName = pProjectItem.Name;
      // For Auto items, a DataRow file is removed only when its class is among the changed
      // entities, which will be regenerated. Any other Auto item is always removed. Remove
      // detaches an item from the project without deleting the file.
      if (IsValidKey(key, OrmItemType.Auto)) {
        // it is either one of the RowXyz.cs files or the File.cs file.
        string dataRowAndLanguageSuffix = pProjectStruct.GetDataRowAndLanguageSuffix();
        if (itemName.EndsWith(dataRowAndLanguageSuffix)) {
          string className = itemName.Replace(dataRowAndLanguageSuffix, "");
          // The class name is matched without regard to case, for example "customer" against an
          // entity named "Customer".
          if (pChangedEntityList.Exists(metaEntity => String.Compare(metaEntity.ClassName, className, true) == 0)) {
            pProjectItem.Remove();
          }
        } else {
          pProjectItem.Remove();
        }
      } else {

        // don't delete file that holds root
        if (pRoot.FileName.Contains(itemName)) return;

        // .properties files are deleted from disk through Delete, unlike the other items here,
        // which are only detached from the project.
        if (itemName.EndsWith(".properties", StringComparison.InvariantCultureIgnoreCase)) {
          pProjectItem.Delete();
          return;
        }
        string className = Path.GetFileNameWithoutExtension(itemName);
        // A User stub is kept while any entity uses its file name as its current or old class
        // name, ignoring case. Otherwise it is detached from the project but stays on disk.
        if (pRoot.MetaEntities.Find(
          metaEntity => String.Compare(metaEntity.ClassName, className, true) == 0 ||
          (metaEntity.OldClassName != null && String.Compare(metaEntity.OldClassName, className, true) == 0)
        ) == null) {
          pProjectItem.Remove();
        }

      }
    }

    private void AddProjectItems(OrmRoot pRoot, Project pProject, ProjectStruct pProjectStruct) {
      Path.GetDirectoryName(pRoot.FileName);

      // AddFileToProject is clever .... it does not add duplicate entries.
      ProjectItem projectItem = mDTEHelper.AddFileToProject(pProject, pRoot.FileName);
      // The mapping file is tagged User, so the removal pass treats it as a user file and never
      // removes it as an Auto item.
      SetProjectItemKey(pRoot, projectItem, OrmItemType.User);

      projectItem = mDTEHelper.AddFileToProject(pProject, pProjectStruct.GetEntityRelationsFileName());
      SetProjectItemKey(pRoot, projectItem, OrmItemType.Auto);

      if (pRoot.EnableWebPublishing) {
        projectItem = mDTEHelper.AddFileToProject(pProject, pProjectStruct.GetStubFileName(pRoot.PublishedServiceName));
        SetProjectItemKey(pRoot, projectItem, OrmItemType.Auto);
      }

      ProjectItem childProjectItem;
      List<MetaEntity> metaEntities = pRoot.ChangedMetaEntities;

      mBackgroundProxy.CurrentProcessCount = metaEntities.Count;

      // Each changed entity gets a User stub and a nested Auto DataRow file compiled with it. If
      // the progress check reports cancellation, the loop stops and the remaining entities are not
      // added.
      foreach (MetaEntity metaEntity in metaEntities) {

        if (!mBackgroundProxy.ReportAndCheckProgress("Updating project for: " + metaEntity.ClassName)) return;

        projectItem = mDTEHelper.AddFileToProject(pProject,
          pProjectStruct.GetStubFileName(metaEntity.ClassName));

        SetProjectItemKey(pRoot, projectItem, OrmItemType.User);
        childProjectItem = mDTEHelper.AddFileToProjectItem(projectItem,
          pProjectStruct.GetDataRowFileName(metaEntity.ClassName));
        SetProjectItemKey(pRoot, childProjectItem, OrmItemType.Auto);
        childProjectItem.Properties.Item("BuildAction").Value = prjBuildAction.prjBuildActionCompile;

      }
    }

    /// <summary>
    /// Does nothing when there is no old name, when the names differ only in case, or when another
    /// entity still uses the old name. Otherwise it rewrites and moves the stub and deletes the old
    /// DataRow file.
    /// </summary>
    private void RenameClassIfNeeded(MetaEntity pMetaEntity, ProjectStruct pProjectStruct) {
      if (pMetaEntity.OldClassName == null) return;
      if (String.Compare(pMetaEntity.ClassName, pMetaEntity.OldClassName, true) == 0) return;
      if (pMetaEntity.Root.MetaEntities.Contains(pMetaEntity.OldClassName, true)) return;

      string fileName = pProjectStruct.GetStubFileName(pMetaEntity.OldClassName);
      // The stub's text is rewritten first. It is moved only when no file with the new name exists
      // yet, so an existing stub for the new name is never overwritten.
      if (File.Exists(fileName)) {
        FixupCodeFile(fileName, pMetaEntity.OldClassName, pMetaEntity.ClassName);
        string newFileName = pProjectStruct.GetStubFileForRename(pMetaEntity.OldClassName, pMetaEntity.ClassName);
        if (!File.Exists(newFileName)) {
          File.Move(fileName, newFileName);

          // I don't think this is really necessary for the moved file - it will get
          // recreated by the call to GenerateFiles
          ProjectItem projectItem = mDTEHelper.GetProjectItemByFileName(fileName);
          if (projectItem != null) {
            projectItem.Delete();
          }
          
        }
      }

      // The old DataRow file can always be deleted, because GenerateFiles writes a new one under
      // the new class name.
      fileName = pProjectStruct.GetDataRowFileName(pMetaEntity.OldClassName);
      if (File.Exists(fileName)) {
        File.Delete(fileName);
      }

      // we are only doing the rename once ... future uses of this metaEntity should only use 
      // the new class name.
      pMetaEntity.OldClassName = pMetaEntity.ClassName;

    }

    /// <summary>
    /// Lists the files this build will write that are read-only now. A missing file counts as
    /// unwritable when its folder is read-only. The stubs are included only when they are in
    /// FileFixupList, because other existing stubs are never rewritten.
    /// </summary>
    public IList<string> GetUnwritableFileNames(OrmRoot pRoot, ProjectStruct pProjectStruct) {
      List<string> unwritableFileNames = new List<string>();
      string fileName = pProjectStruct.GetEntityRelationsFileName();
      if (!IsWritable(fileName))
        unwritableFileNames.Add(fileName);

      if (pRoot.EnableWebPublishing) {
        fileName = pProjectStruct.GetStubFileName(pRoot.PublishedServiceName);
        if (!IsWritable(fileName))
          unwritableFileNames.Add(fileName);
      }

      foreach (MetaEntity metaEntity in pRoot.MetaEntities) {
        if (metaEntity.Modified || pRoot.GenerateAllFiles) {
          fileName = pProjectStruct.GetDataRowFileName(metaEntity.ClassName);
          if (!IsWritable(fileName))
            unwritableFileNames.Add(fileName);

          // generation of partial classes
          fileName = pProjectStruct.GetStubFileName(metaEntity.ClassName);
          if (pProjectStruct.FileFixupList.Contains(fileName))
            if (!IsWritable(fileName))
              unwritableFileNames.Add(fileName);
        }
      }

      // Add Web Service proxies if web service references selected.
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.ProxyType == ServiceProxyType.WcfServiceReference) {
          fileName = pProjectStruct.GetStubFileName(mds.WebServiceFolder);
          if (!IsWritable(fileName))
            unwritableFileNames.Add(fileName);
          fileName = pProjectStruct.GetWebServiceFileName("app", "config");
          if (!IsWritable(fileName))
            unwritableFileNames.Add(fileName);
        }
      }

      return unwritableFileNames;
    }

    /// <summary>
    /// The whole root is serialized once. The same XML feeds the relations template and the web
    /// publishing templates. Each entity gets its own XML in the overload below.
    /// </summary>
    private void GenerateFiles(OrmRoot pRoot, ProjectStruct pProjectStruct) {
      mBackgroundProxy.CurrentProgress += 5;
      mBackgroundProxy.ReportAndCheckProgress("Reading Mapping file");
      string xml = pRoot.SerializeToString();
      xml = FixupLanguageSpecificXmlData(xml, pProjectStruct.DotNetLanguage);
      string fileName = pProjectStruct.GetEntityRelationsFileName();
      TemplateFormatter.Format(GetTemplate("EntityRelations", pProjectStruct.DotNetLanguage),
        xml, fileName);

      if (pRoot.EnableWebPublishing) GenerateWebPublishingFiles(pRoot, pProjectStruct, xml);

      List<MetaEntity> metaEntities = pRoot.ChangedMetaEntities;

      mBackgroundProxy.CurrentProcessCount = metaEntities.Count;
      foreach (MetaEntity metaEntity in metaEntities) {
        if (!mBackgroundProxy.ReportAndCheckProgress("Generating code for " + metaEntity.ClassName)) return;
        // The rename must come before generation. The moved stub then already exists and is not
        // replaced by a fresh template, and the old DataRow file is already deleted.
        RenameClassIfNeeded(metaEntity, pProjectStruct);
        GenerateFiles(metaEntity, pProjectStruct);
      }
    }

    /// <summary>
    /// The DataRow file is regenerated on every run. The stub is created from the template only
    /// when it is missing, so user code in an existing stub is kept. An existing stub is only
    /// changed to add the partial keyword when it is in the fixup list.
    /// </summary>
    private void GenerateFiles(MetaEntity pMetaEntity, ProjectStruct pProjectStruct) {
      string xml = pMetaEntity.SerializeToString();
      xml = FixupLanguageSpecificXmlData(xml, pProjectStruct.DotNetLanguage);
      string fileName = pProjectStruct.GetDataRowFileName(pMetaEntity.ClassName);
      TemplateFormatter.Format(GetTemplate(BaseClassTemplateFileBase, pProjectStruct.DotNetLanguage),
        xml, fileName);

      fileName = pProjectStruct.GetStubFileName(pMetaEntity.ClassName);
      if (!File.Exists(fileName)) {
        TemplateFormatter.Format(GetTemplate(ClassTemplateFileBase, pProjectStruct.DotNetLanguage),
          xml, fileName);
      } else {
        if (pProjectStruct.FileFixupList.Contains(fileName))
          FixupStubPartialClass(fileName, pMetaEntity.ClassName, pProjectStruct.DotNetLanguage);
      }
    }

    private void GenerateWebPublishingFiles(OrmRoot pRoot, ProjectStruct pProjectStruct, string pXml) {
      string fileName, templateBase, suffix;
      // Any option other than WebService is treated as WCF, producing an .svc file instead of an
      // .asmx file.
      if (pRoot.WebPublishing == PublishingOption.WebService) {
        templateBase = WebServiceFileBase;
        suffix = WebServiceSuffix;
      } else {
        templateBase = WcfServiceFileBase;
        suffix = WcfServiceSuffix;
      }


      // The code stub named after the published service is regenerated on every run.
      fileName = pProjectStruct.GetStubFileName(pRoot.PublishedServiceName);
      TemplateFormatter.Format(GetTemplate(templateBase, pProjectStruct.DotNetLanguage),
        pXml, fileName);

      // only generate the stub service file on first creation.
      fileName = pProjectStruct.GetWebServiceFileName(pRoot.PublishedServiceName, suffix);
      if (!File.Exists(fileName)) {
        TemplateFormatter.Format(GetTemplate(ServiceTemplateFileBase, pProjectStruct.DotNetLanguage),
          pXml, fileName);
      }
    }

    /// <summary>
    /// Returns null when the AppHelper is not requested, and UpdateReferences then adds no project
    /// reference. Otherwise it finds the "AppHelper" project by name, or adds or creates it in an
    /// "AppHelper" subfolder of the mapping file's folder, and fills it with the initializer file
    /// and the config file.
    /// </summary>
    private Project GenerateAppHelper(OrmRoot pRoot, Project pEntitiesProject) {

      if (!this.mShouldGenerateAppHelper) return null;

      const string DEFAULT_APPHELPER_NAME = "AppHelper";

      string projectPath;  // only needed if we create the project
      DotNetLanguage language = pRoot.CurrentDotNetLanguage;

      Project appHelperProject = mDTEHelper.GetProjectByName(DEFAULT_APPHELPER_NAME);

      // if it doesn't exist - then create it.
      if (appHelperProject == null) {
        // Create AppHelper project
        projectPath = Path.Combine(Path.GetDirectoryName(pRoot.FileName), DEFAULT_APPHELPER_NAME);

        string projectFileName = null;
        if (Directory.Exists(projectPath)) {
          projectFileName = DTEHelper.FindProjectFileName(projectPath, language );
        }

        if (!String.IsNullOrEmpty(projectFileName)) {
          try {
            appHelperProject = mDTEHelper.AddProject(projectFileName);
          } catch {
            var msg = string.Format("The project '{0}' cannot be added to the current solution.",
              projectFileName);
            throw CreateError("Unable to add project", msg);
          }
        } else {
          appHelperProject = mDTEHelper.CreateProject(projectPath, DEFAULT_APPHELPER_NAME, language, false);
        }
      } else {
        // project exists
        try {
          projectPath = Path.GetDirectoryName(appHelperProject.FileName);
        } catch {
          var msg = string.Format("The '{0}' project cannot be added to the current solution. It may be marked as unavailable",
            DEFAULT_APPHELPER_NAME);
          throw CreateError("Unable to add project", msg);
        }
      }
        
      AddAppHelper(projectPath, pRoot, appHelperProject, pEntitiesProject);

      appHelperProject.Save();

      return appHelperProject;
    }

    /// <summary>
    /// The AppHelper project folder also holds the config file. An existing config is updated, and
    /// otherwise a new "FensaFen.ibconfig" is built. Failures that are not FensaFenException are
    /// rewrapped, so callers only see that type. The config file is then embedded as a resource.
    /// </summary>
    private void AddAppHelper(string pConfigPath, OrmRoot pRoot, Project pAppHelperProject, 
        Project pEntitiesProject) {

      AddAppHelperInitializerFile(pConfigPath, pRoot.CurrentDotNetLanguage, pAppHelperProject);

      string ibConfigFileName = null;

      try {
        FensaFenConfig ibConfig = FensaFenConfig.DeserializeFromLocation(pConfigPath);
        if (ibConfig != null) {
          ibConfigFileName = ibConfig.FileName;
          UpdateAppHelper(ibConfig, pRoot, pEntitiesProject);
        } else {
          ibConfigFileName = Path.Combine(pConfigPath, "FensaFen.ibconfig");
          BuildAppHelper(ibConfigFileName, pRoot, pEntitiesProject);
        }
      } catch (FensaFenException) {
        throw;
      } catch (Exception e) {
        throw new FensaFenException("Error generating AppHelper project: \n" + e.Message);
      }

      ProjectItem projectItem = mDTEHelper.AddFileToProject(pAppHelperProject, ibConfigFileName);
      projectItem.Properties.Item("BuildAction").Value = prjBuildAction.prjBuildActionEmbeddedResource;

    }

    /// <summary>
    /// A missing initializer is written from the raw template without formatting. When the
    /// AppHelper project's language differs from the mapping's language, nothing is written or
    /// added. An existing file is just added to the project again as Compile.
    /// </summary>
    private void AddAppHelperInitializerFile(string pConfigPath, DotNetLanguage pLanguage, Project pAppHelperProject) {

      string initializerFileName = ProjectStruct.GetFileName(pConfigPath, InitializerFileBase, pLanguage);

      if (!File.Exists(initializerFileName)) {
        if (DTEHelper.GetLanguageFromProjectFileName(pAppHelperProject.FileName) != pLanguage) {
          return;
        }
        string template = this.GetTemplate(InitializerFileBase, pLanguage);
        FileFns.WriteTextFile(initializerFileName, template);
      }

      ProjectItem projectItem = mDTEHelper.AddFileToProject(pAppHelperProject, initializerFileName);
      projectItem.Properties.Item("BuildAction").Value = prjBuildAction.prjBuildActionCompile;

    }

    /// <summary>
    /// An existing file is never overwritten. Only Mdom and WebService sources get a key, and other
    /// source types are skipped. The remoting values are fixed defaults.
    /// </summary>
    private void BuildAppHelper(string pConfigFileName, OrmRoot pRoot, Project pEntitiesProject) {

      if (File.Exists(pConfigFileName)) return;

      FensaFenConfig ibConfig = new FensaFenConfig();

      // Add one RdbKey for each datasource in pRoot
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.Mdom) {
          FensaFenConfig.XmlRdbKey rdbKey = new FensaFenConfig.XmlRdbKey(mds.Key);
          ibConfig.RdbKeys.Add(rdbKey);
          UpdateRdbKey(rdbKey, mds, pEntitiesProject);
        } else if (mds.SourceType == DataSourceType.WebService) {
          FensaFenConfig.XmlWsKey wsKey = new FensaFenConfig.XmlWsKey(mds.Key);
          ibConfig.WsKeys.Add(wsKey);
          UpdateWsKey(wsKey, mds, pEntitiesProject);
        }
      }

      // Set Remoting properties
      ibConfig.Remoting.RemoteBaseUrl = "http://localhost";
      ibConfig.Remoting.ServerPort = 9009;
      ibConfig.Remoting.ServiceName = "PersistenceService";

      ibConfig.SerializeToFile(pConfigFileName);
    }

    /// <summary>
    /// Returns without changes when the config already matches or the user declines. Missing keys
    /// are added and existing keys updated. Keys for data sources no longer in the root are left in
    /// place. The result is written back to the file it was read from.
    /// </summary>
    private void UpdateAppHelper(FensaFenConfig pProperties, OrmRoot pRoot, Project pEntitiesProject) {

      if (pProperties == null) return;

      if (IsFensaFenConfigCurrent(pProperties, pRoot, pEntitiesProject)) return;

      if (!AskUpdateAppHelper()) return;

      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.Mdom) {
          FensaFenConfig.XmlRdbKey rdbKey = pProperties.RdbKeys[mds.Key];
          if (rdbKey == null) {
            rdbKey = new FensaFenConfig.XmlRdbKey(mds.Key);
            pProperties.RdbKeys.Add(rdbKey);
          }
          UpdateRdbKey(rdbKey, mds, pEntitiesProject);
        } else if (mds.SourceType == DataSourceType.WebService) {
          FensaFenConfig.XmlWsKey wsKey = pProperties.WsKeys[mds.Key];
          if (wsKey == null) {
            wsKey = new FensaFenConfig.XmlWsKey(mds.Key);
            pProperties.WsKeys.Add(wsKey);
          }
          UpdateWsKey(wsKey, mds, pEntitiesProject);
        }
      }

      pProperties.SerializeToFile(pProperties.FileName);
    }

    /// <summary>
    /// Without a UI, the update always goes ahead.
    /// </summary>
    private bool AskUpdateAppHelper() {
      if (this.mUIType == OrmUIType.None) return true;
      var msg = "An AppHelper assembly already exists for this solution. " +
        "Do you want to update it.";

      var result = MessageBox.Show(GlobalUI.MainForm,
        msg, "Update AppHelper",
        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      
      GlobalUI.MainForm.Refresh();
      if (result == DialogResult.No) return false;
      return true;
    }

    /// <summary>
    /// The config is current only when every Mdom and WebService source has a key that lists the
    /// entities assembly and matches the source's connection string. One missing or differing key
    /// makes it out of date.
    /// </summary>
    private bool IsFensaFenConfigCurrent(FensaFenConfig pProperties, OrmRoot pRoot, Project pEntitiesProject) {
      
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.Mdom) {
          FensaFenConfig.XmlRdbKey rdbKey = pProperties.RdbKeys[mds.Key];
          if (rdbKey == null) return false;
          if (!IsRdbKeyCurrent(rdbKey, mds, pEntitiesProject)) return false;
        } else if (mds.SourceType == DataSourceType.WebService) {
          FensaFenConfig.XmlWsKey wsKey = pProperties.WsKeys[mds.Key];
          if (wsKey == null) return false;
          if (!IsWsKeyCurrent(wsKey, mds, pEntitiesProject)) return false;
        }
      }
      return true;
    }

    private bool IsRdbKeyCurrent(FensaFenConfig.XmlRdbKey pRdbKey, MetaDataSource pMetaDataSource,
        Project pEntitiesProject) {

      List<String> asmNames = new List<string>();
      asmNames.AddRange(pRdbKey.ProbeAssemblyNames);
      var assemblyName = DTEHelper.GetAssemblyName(pEntitiesProject);
      if (!asmNames.Contains(assemblyName)) return false;

      // For a database key, the connection string must match exactly, including case.
      return pRdbKey.Connection == pMetaDataSource.ConnectionString;
    }

    private bool IsWsKeyCurrent(FensaFenConfig.XmlWsKey pWsKey, MetaDataSource pMetaDataSource,
        Project pEntitiesProject) {
      List<String> asmNames = new List<string>();
      asmNames.AddRange(pWsKey.ProbeAssemblyNames);
      var assemblyName = DTEHelper.GetAssemblyName(pEntitiesProject);
      if (!asmNames.Contains(assemblyName)) return false;

      // For a service key, the source's connection string is compared with the stored Wsdl. The
      // stored Url is not part of this check.
      return pWsKey.Wsdl == pMetaDataSource.ConnectionString;
  }

    /// <summary>
    /// The entities assembly is appended only when it is not listed yet, so repeated updates do not
    /// add duplicates. Other probe names stay as they are.
    /// </summary>
    private void UpdateRdbKey(FensaFenConfig.XmlRdbKey pRdbKey, MetaDataSource pMetaDataSource,
      Project pEntitiesProject) {

      List<String> asmNames = new List<string>();
      asmNames.AddRange(pRdbKey.ProbeAssemblyNames);
      var assemblyName = DTEHelper.GetAssemblyName(pEntitiesProject);
      if (!asmNames.Contains(assemblyName)) asmNames.Add(assemblyName);
      pRdbKey.ProbeAssemblyNames = asmNames.ToArray();

      pRdbKey.Connection = pMetaDataSource.ConnectionString;
    }

    private void UpdateWsKey(FensaFenConfig.XmlWsKey pWsKey, MetaDataSource pMetaDataSource,
        Project pEntitiesProject) {

      List<String> asmNames = new List<string>();
      asmNames.AddRange(pWsKey.ProbeAssemblyNames);
      var assemblyName = DTEHelper.GetAssemblyName(pEntitiesProject);
      if (!asmNames.Contains(assemblyName)) asmNames.Add(assemblyName);
      pWsKey.ProbeAssemblyNames = asmNames.ToArray();

      pWsKey.Wsdl = pMetaDataSource.ConnectionString;
      // The cast throws if the source's schema provider is not a WsSchemaProvider. AddAppHelper
      // then wraps that failure.
      WsSchemaProvider wsschemaProvider = (WsSchemaProvider)pMetaDataSource.SchemaHelper.SchemaProvider;
      pWsKey.Url = wsschemaProvider.ServiceUrl;

    }

    /// <summary>
    /// Every reference is attempted even after failures. Failed names are collected and thrown
    /// together as one exception, e.g. two failures give "Unable to add references to: \n
    /// \n\tA\n\tB".
    /// </summary>
    private void UpdateReferences(OrmRoot pRoot, Project pProject, Project pConfigProject) {

      List<string> refExceptions = new List<string>();

      AddReference(pProject, "System.Data", refExceptions);
      AddReference(pProject, "System.Xml", refExceptions);
      AddReference(pProject, "FensaFen.Util", refExceptions);
      AddReference(pProject, "FensaFen.Persistence", refExceptions);
      if (IncludeRdbReferences(pRoot)) {
        AddReference(pProject, "FensaFen.Persistence.Rdb", refExceptions);
        AddReference(pProject, "FensaFen.Rdb", refExceptions);
      }
      // The web service references are added when any source uses a web service reference or the
      // project is published as an ASMX service.
      if (IncludeWsReferences(pRoot) || pRoot.WebPublishing == PublishingOption.WebService) {
        AddReference(pProject, "FensaFen.Persistence.WS", refExceptions);
        AddReference(pProject, "System.Web.Services", refExceptions);
      }
      if (IncludeWcfReferences(pRoot) || pRoot.WebPublishing == PublishingOption.WcfService) {
        AddReference(pProject, "FensaFen.Persistence.WS", refExceptions);
        AddReference(pProject, "FensaFen.Persistence.WS.Wcf", refExceptions);
        AddReference(pProject, "System.Runtime.Serialization", refExceptions);
        AddReference(pProject, "System.ServiceModel", refExceptions);
        AddReference(pProject, "System.Web.Services", refExceptions);
      }
      if (IncludeVerificationReference(pRoot)) {
        AddReference(pProject, "FensaFen.Verification", refExceptions);
      }
      if (pConfigProject != null) {
        AddReference(pProject, pConfigProject, refExceptions);
      }
      var refExceptionMessage = String.Empty;
      if (refExceptions.Count > 0) {
        refExceptionMessage += "Unable to add references to: \n \n\t" + CollectionFns.ToString(refExceptions, "\n\t");
      }
      if (!String.IsNullOrEmpty(refExceptionMessage)) throw new Exception(refExceptionMessage);

    }

    private bool IncludeRdbReferences(OrmRoot pRoot) {
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.Mdom) return true;
      }
      return false;
    }

    private bool IncludeWsReferences(OrmRoot pRoot) {
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.WebService && mds.ProxyType == ServiceProxyType.WebServiceReference) return true;
      }
      return false;
    }

    private bool IncludeWcfReferences(OrmRoot pRoot) {
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.WebService && mds.ProxyType == ServiceProxyType.WcfServiceReference) return true;
      }
      return false;
    }

    private bool IncludeVerificationReference(OrmRoot pRoot) {
      if (pRoot.EnableDefaultVerification) return true;
      return false;
    }

    /// <summary>
    /// A project-to-project reference. A failure is recorded under the referenced project's name,
    /// not thrown.
    /// </summary>
    private void AddReference(Project pProject, Project pRefProject, IList<string> pRefExceptions) {
      try {
        mDTEHelper.AddReference(pProject, pRefProject);
      } catch (Exception) {
        pRefExceptions.Add(pRefProject.Name);
      }
    }

    /// <summary>
    /// Adds a reference by assembly name. A failure is only recorded for the combined error in
    /// UpdateReferences.
    /// </summary>
    private void AddReference(Project pProject, string pReferenceName, IList<string> pRefExceptions) {
      try {
        mDTEHelper.AddReference(pProject, pReferenceName, true);
      } catch (Exception) {
        pRefExceptions.Add(pReferenceName);
      }
    }

    /// <summary>
    /// Finds the project for the root's folder and asks the DTE helper which web references do not
    /// match any data source folder. The project is null when the root has no file name.
    /// </summary>
    internal Dictionary<string, string> FindUnusedWebReferences(OrmRoot pRoot) {
      Project project = this.GetCurrentProject(pRoot);

      return mDTEHelper.FindUnusedWebReferences(project, GetWebServiceFolders(pRoot));

    }

    private void RemoveUnusedWebReferences(OrmRoot pRoot, Project pProject) {

      mDTEHelper.RemovedUnusedWebReferences(pProject, GetWebServiceFolders(pRoot));
  
    }

    /// <summary>
    /// Only WebService sources with a non-empty folder name count, and that name is also the name
    /// of the reference.
    /// </summary>
    private List<String> GetWebServiceFolders(OrmRoot pRoot) {
      List<String> webServiceFolders = new List<String>();
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType == DataSourceType.WebService && mds.WebServiceFolder.Length > 0) {
          webServiceFolders.Add(mds.WebServiceFolder);
        }
      }

      return webServiceFolders;
    }

    /// <summary>
    /// Progress counts all data sources, but only WebService sources with a folder do work. Any
    /// failure is reported as a service reference error, shown as a warning in UI mode.
    /// </summary>
    private void UpdateWebReferences(OrmRoot pRoot, Project pProject, ProjectStruct pProjectStruct) {
      
      mBackgroundProxy.CurrentProcessCount = pRoot.MetaDataSources.Count;
      foreach (MetaDataSource mds in pRoot.MetaDataSources) {
        if (mds.SourceType != DataSourceType.WebService) continue;
        if (string.IsNullOrEmpty(mds.WebServiceFolder)) continue;  // so we can't process this anyway!

        mBackgroundProxy.ReportAndCheckProgress(String.Format("Updating reference for {0}", mds.WebServiceFolder));
        try {
          WsSchemaProvider wsschemaProvider = mds.SchemaHelper.SchemaProvider as WsSchemaProvider;
          if (mds.ProxyType == ServiceProxyType.WebServiceReference) {
            mDTEHelper.AddWebReference(pProject, mds.ConnectionString, mds.WebServiceFolder);
          } else {
            // mds.ProxyType == ServiceProxyType.WcfServiceReference
            string fileName = pProjectStruct.GetStubFileName(mds.WebServiceFolder);
            string configFileName = pProjectStruct.GetWebServiceFileName("app", "config");
            string serviceName = String.Format("{0}.{1}", pRoot.Namespace, mds.WebServiceFolder);
            wsschemaProvider.SaveProxyCode(fileName, configFileName, serviceName);

            ProjectItem projectItem = mDTEHelper.AddFileToProject(pProject, fileName);
            SetProjectItemKey(pRoot, projectItem, OrmItemType.Auto);
            projectItem = mDTEHelper.AddFileToProject(pProject, configFileName);
            SetProjectItemKey(pRoot, projectItem, OrmItemType.Auto);
          }
        } catch(Exception e) {
          throw CreateError("Service Reference Error", "Error adding service reference: " + e.Message);
        }
      }
    }

    /// <summary>
    /// Returns null for an unsaved root, which has no file name and so no folder to search.
    /// </summary>
    private Project GetCurrentProject(OrmRoot pRoot) {
      if (pRoot.FileName == null || pRoot.FileName.Length == 0) return null;

      var projectFileName = DTEHelper.FindProjectFileName(Path.GetDirectoryName(pRoot.FileName));

      return mDTEHelper.GetProjectByFileName(projectFileName);
    }

    /// <summary>
    /// Renames both the class and its DataRow class. For example, Customer to Client turns "
    /// CustomerDataRow " into " ClientDataRow ". The first replacement does not touch it, because a
    /// word character follows "Customer" there.
    /// </summary>
    private void FixupCodeFile(string pFileName, string pOldClassName, string pNewClassName) {
      string text = FileFns.ReadTextFile(pFileName);
      text = ReplaceCodeToken(text, pOldClassName, pNewClassName);
      text = ReplaceCodeToken(text, pOldClassName + "DataRow", pNewClassName + "DataRow");
      FileFns.WriteTextFile(pFileName, text);
    }

    /// <summary>
    /// In VB output, every "[]" in the XML becomes "()". Only quoted attribute values that are
    /// exactly "internal" or "protected internal" change to Friend forms. Other languages are
    /// returned unchanged.
    /// </summary>
    public string FixupLanguageSpecificXmlData(string pXml, DotNetLanguage pLanguage) {
      if (pLanguage == DotNetLanguage.VB) {
        pXml = pXml.Replace("[]", "()");
        pXml = pXml.Replace("\"protected internal\"", "\"Protected Friend\"");
        pXml = pXml.Replace("\"internal\"", "\"Friend\"");
      }
      return pXml;
    }

    /// <summary>
    /// Only when web publishing is on: it returns the existing stubs of entities that are modified
    /// or all regenerated, and web-enabled, that still lack the partial keyword.
    /// </summary>
    private IList<string> GetStubFilesNeedingModification(OrmRoot pRoot, ProjectStruct pProjectStruct) {
      List<string> stubList = new List<string>();
      if (!pRoot.EnableWebPublishing) return stubList;

      string fileName;

      foreach (MetaEntity metaEntity in pRoot.MetaEntities) {
        if (metaEntity.Modified || pRoot.GenerateAllFiles) {
          if (metaEntity.WebEnabled != WebEnabledOption.No) {
            fileName = pProjectStruct.GetStubFileName(metaEntity.ClassName);
            if (File.Exists(fileName)) {
              if (IsPartialClassFixupNeeded(fileName, metaEntity.ClassName, pProjectStruct.DotNetLanguage))
                stubList.Add(fileName);
            }
          }
        }
      }
      return stubList;
    }

    private bool IsPartialClassFixupNeeded(string pFileName, string pClassName,
        DotNetLanguage pLanguage) {
      string fileContents = FileFns.ReadTextFile(pFileName);
      // returns true if it does NOT begin with the partial keyword
      return ReplaceClassDefinition(ref fileContents, pClassName, pLanguage, true);
    }

    /// <summary>
    /// The file is written only when a change was made.
    /// </summary>
    private void FixupStubPartialClass(string pFileName, string pClassName,
        DotNetLanguage pLanguage) {
      string fileContents = FileFns.ReadTextFile(pFileName);
      if (ReplaceClassDefinition(ref fileContents, pClassName, pLanguage, false)) {
        FileFns.WriteTextFile(pFileName, fileContents);
      }
    }

    /// <summary>
    /// Builds the exception but does not throw it; callers throw it. The warning box appears only
    /// in UI mode and only when a title is given.
    /// </summary>
    private OrmGeneratorException CreateError(string pTitle, string pMessage) {
      if (this.mUIType != OrmUIType.None && !string.IsNullOrEmpty(pTitle)) {
        MessageBox.Show(GlobalUI.MainForm, pMessage, pTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      return new OrmGeneratorException(pMessage);
    }

    /// <summary>
    /// For a file that does not exist yet, the parent folder's ReadOnly attribute decides.
    /// GetAttributes throws if that folder is missing.
    /// </summary>
    private bool IsWritable(string pFileName) {
      if (File.Exists(pFileName)) {
        if ((File.GetAttributes(pFileName) & FileAttributes.ReadOnly) > 0) return false;
      } else {
        if ((File.GetAttributes(Path.GetDirectoryName(pFileName)) & FileAttributes.ReadOnly) > 0) return false;
      }
      return true;
    }

    /// <summary>
    /// The token must have a non-word character on both sides, and those characters are kept
    /// through the prefix and suffix groups. A token at the very start or end of the text is not
    /// matched.
    /// </summary>
    private string ReplaceCodeToken(string pText, string pOldToken, string pNewToken) {
      Regex regex = new Regex(@"(?<prefix>\W)" + pOldToken + "(?<suffix>\\W)", RegexOptions.Multiline);
      string rv = @"${prefix}" + pNewToken + "${suffix}";
      return regex.Replace(pText, rv);
    }

    /// <summary>
    /// Looks for an optional partial keyword before "class &lt;name&gt;" with whitespace around it.
    /// Returns false when the first match already has the keyword. Otherwise it returns true, and
    /// unless only checking, inserts the keyword before the first match. For example, "public class
    /// Customer" becomes "public partial class Customer". It also returns true when no declaration
    /// matches at all, in which case the text stays the same.
    /// </summary>
    private bool ReplaceClassDefinition(ref string pText, string pClassName,
        DotNetLanguage pLanguage, bool pCheckOnly) {
      string partialToken = "partial";
      string classToken = "class";
      if (pLanguage == DotNetLanguage.VB) {
        partialToken = "Partial";
        classToken = "Class";
      }

      Regex regex = new Regex(String.Format(@"(?<part>\b{0})?(\s+{1}\s+{2}\s*)", partialToken, classToken, pClassName), RegexOptions.Multiline);
      if (regex.Match(pText).Groups["part"].Success) {
        return false;
      } else {
        if (pCheckOnly)
          return true;
        // "$1" is the whitespace, "class" and name group. The captured leading whitespace is
        // replaced by a single space before the keyword.
        var rv = String.Format(" {0}$1", partialToken);
        pText = regex.Replace(pText, rv, 1);
        return true;
      }
    }
    
    #region Getting and setting project keys.

    /// <summary>
    /// Any item tagged by this generator, whichever type or root it belongs to.
    /// </summary>
    private bool IsValidKey(string pKey) {
      return pKey.StartsWith("Orm:");
    }

    private bool IsValidKey(string pKey, OrmItemType pItemType) {
      return pKey.StartsWith(BuildOrmPrefix(pItemType));
    }

    /// <summary>
    /// The key ends with the Guid, so an item written for this root is recognised whatever its item
    /// type.
    /// </summary>
    private bool IsCurrentKey(OrmRoot pRoot, string pKey) {
      return pKey.EndsWith(pRoot.Guid);
    }

    /// <summary>
    /// Items whose property cannot be read, or whose value is not a string, get an empty key, and
    /// empty keys are treated as not generated.
    /// </summary>
    private string GetProjectItemKey(ProjectItem pProjectItem) {
      try {
        object value = pProjectItem.Properties.Item("CustomToolNamespace").Value;
        return value is string ? (string) value : String.Empty;
      } catch {
        return String.Empty;
      }
    }

    /// <summary>
    /// The key is stored in the item's CustomToolNamespace property. It is the only link
    /// RemoveOldProjectItem uses to recognise generated items.
    /// </summary>
    private void SetProjectItemKey(OrmRoot pRoot, ProjectItem pProjectItem, OrmItemType pItemType) {
      pProjectItem.Properties.Item("CustomToolNamespace").Value = BuildOrmPrefix(pItemType) + pRoot.Guid;
    }

    /// <summary>
    /// The prefix uses the enum member's name, e.g. "Orm:Auto:". Renaming a member would make
    /// existing items' keys stop matching.
    /// </summary>
    private string BuildOrmPrefix(OrmItemType pItemType) {
      return "Orm:" + Enum.GetName(pItemType.GetType(), pItemType) + ":";
    }

    private string GetOrmKey(OrmRoot pRoot) {
      return "Orm:" + pRoot.Guid;
    }

    private enum OrmItemType {
      User, Auto
    }

    #endregion // getting and setting project keys

    #region Templates and filenames
    /// <summary>
    /// Loads the template text from a resource embedded in this class's assembly, named
    /// "&lt;base&gt;_&lt;language suffix&gt;.template".
    /// </summary>
    public string GetTemplate(string pTemplateFileBase, DotNetLanguage pLanguage) {
      var templateResourceFileName = pTemplateFileBase + "_" + DTEHelper.GetLanguageSuffix(pLanguage) + Generator.TemplateSuffix;
      return ReflectionFns.GetEmbeddedFile(this.GetType().Assembly, templateResourceFileName);
    }
    #endregion

    /// <summary>
    /// Cancelled is true only through the two-argument constructor, which BuildProject uses when
    /// the background dialog reports it did not finish.
    /// </summary>
    public class OrmGeneratorException : FensaFenException {
      bool mCancelled;

      public OrmGeneratorException(string pMessage) : base(pMessage) { }
      public OrmGeneratorException(string pMessage, bool pCancelled) : base(pMessage) {
        mCancelled = pCancelled;
      }
      public bool Cancelled {
        get { return mCancelled; }
      }
    }


    /// <summary>
    /// Set only while the build worker runs. The worker methods call it for progress and
    /// cancellation checks.
    /// </summary>
    private BackgroundHelperProxy mBackgroundProxy;


    /// <summary>
    /// Set once by the constructor and used by every Visual Studio operation in this class.
    /// </summary>
    private DTEHelper mDTEHelper;
    /// <summary>
    /// Set by Generate on each call. OrmUIType.None suppresses every dialog and prompt.
    /// </summary>
    private OrmUIType mUIType;
    private bool mShouldGenerateAppHelper;
  }

}
