/*
 * Generates model metadata from a built assembly and publishes it into the Visual Studio project
 * that a running DTE instance has loaded. Execute runs GenerateModels first, then ExecuteCore
 * under a named mutex. ExecuteCore must find the DTE helper and the current project before it runs
 * WriteResourceFiles, SetSilverlightLinks and CleanOldFiles, in that order. WriteResourceFiles
 * sets each model's FileName, and the two later steps use that path to match project items. A hash
 * of each model's metadata is kept as a custom attribute on its project item, so unchanged files
 * are not rewritten.
 */
namespace FensaFen.VisualStudio.Build.Tasks {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Runtime.InteropServices;
  using System.Threading;

  using Microsoft.Build.Framework;
  using Microsoft.Build.Utilities;
  using TaskItem = Microsoft.Build.Utilities.TaskItem;
  using Thread = System.Threading.Thread;

  using EnvDTE;
  using EnvDTE80;

  using FensaFen.Core;
  using FensaFen.VisualStudio.DTE;

  public class EntityModelMetadataDeploy : AppDomainIsolatedTask {
    private const string HashAttributeName = "HashCode";

    /// <summary>
    /// Both fields are assigned by GetDTEHelper, with _currentProject set as a side effect, so
    /// ExecuteCore checks that both are non-null before any project work.
    /// </summary>
    private DTEHelper _dteHelper;
    private Project _currentProject;

    [Required]
    public ITaskItem Assembly { get; set; }

    [Required]
    public ITaskItem TargetFolder { get; set; }

    [Required]
    public ITaskItem ProjectFile { get; set; }

    [Output]
    public ITaskItem[] ModelMetadataResources { get; set; }

    [Output]
    public Boolean HasMetadataChanges { get; set; }

    [Output]
    public ITaskItem[] LinkedSilverlightProjects { get; set; }

    public override Boolean Execute() {

      Log.LogMessage("In EntityModelMetadataDeploy.  Parms:  Assembly='{0}', TargetFolder='{1}'", this.Assembly.ItemSpec, this.TargetFolder.ItemSpec);
      Log.LogMessage("{0}", this.GetType().Assembly.FullName);

      // Generator errors are logged as build errors, so an empty list can still make Execute
      // return false.
      var modelList = GenerateModels();

      if (modelList.Count == 0) {
        this.Log.LogMessage("EntityModelMetadataDeploy: No metadata files generated.");
        return !this.Log.HasLoggedErrors;
      }

      Boolean result = true;
      // Returns false when the lock times out or no project is found; ModelMetadataResources is
      // then never assigned.
      result = this.ExecuteLocked("EntityModelMetadataDeploy", () => this.ExecuteCore(modelList));

      if ( result) {
        var metadataResources = new List<ITaskItem>();
        // Only models that received a FileName in WriteResourceFiles become output items.
        modelList.Where(i => !String.IsNullOrEmpty(i.FileName)).ForEach(i => metadataResources.Add(new TaskItem(i.FileName)));        
        this.ModelMetadataResources = metadataResources.ToArray();
      }
      // A missed lock or a missing project only logs a warning, so the build still succeeds in
      // those cases.
      return !this.Log.HasLoggedErrors;
    }

    private bool ExecuteCore( IList<ModelMetadataInfo> modelList) {
      _dteHelper = GetDTEHelper(ProjectFile.ItemSpec);
      if (_dteHelper == null || _currentProject == null) {
        Log.LogWarning("EntityModelMetadataDeploy not performed:  Could not obtain current project.  If running in VS2012 close other VS instances and try again.");
        return false;
      }

      this.WriteResourceFiles(modelList);

      // Must follow WriteResourceFiles, because linking uses the FileName paths that step
      // resolves.
      this.LinkedSilverlightProjects = this.SetSilverlightLinks(modelList).Select(p => (ITaskItem)new TaskItem(p)).ToArray();

      // Runs last so that the files just written or reused match a model FileName and are kept.
      this.CleanOldFiles(modelList);

      return true;
    }

    private IList<ModelMetadataInfo> GenerateModels() {
      var modelGen = new ModelMetadataGenerator(Assembly.ItemSpec, TargetFolder.ItemSpec);
      var modelList = modelGen.GenerateModels();

      // Copies the generator's messages into the build log, mapping warnings and errors to the
      // matching log levels.
      modelGen.Messages.ForEach(s => this.Log.LogMessage(s));
      modelGen.Warnings.ForEach(s => this.Log.LogWarning(s));
      modelGen.Errors.ForEach(s => this.Log.LogError(s));

      return modelList;
    }

    private void WriteResourceFiles(IList<ModelMetadataInfo> modelList) {
      foreach (var model in modelList) {

        // checksum stored as a custom attribute on the project item
        var metadataFile = DTEHelper.GetProjectItemByName(this._currentProject, model.LogicalName);
        var changed = true;
        // Compared with the Int32 parsed from the stored attribute text; a missing or empty
        // attribute counts as changed.
        var hshcode = model.Metadata.GetHashCode();

        // generated file name used unless there is an existing output file
        model.FileName = Path.Combine(TargetFolder.ItemSpec, model.LogicalName);
        if (metadataFile != null) {
          // compare stored and current checksums          
          var hash = DTEHelper.GetCustomAttribute( metadataFile, HashAttributeName);
          changed = ((String.IsNullOrEmpty(hash) || Convert.ToInt32(hash) != hshcode));

          // update FileName used from metadata file project item, which may be in a different location
          model.FileName = metadataFile.FileNames[0];
        }

        // write (or update) the .ibmmx output file and add to project if new
        if ( changed) {
          // fileName gets the full path
          model.WriteFormattedOutput();

          // A new file is added to the project and marked as an embedded resource only once;
          // existing items keep their settings and only get the new hash.
          if (metadataFile == null) {
            metadataFile = _currentProject.ProjectItems.AddFromFile(model.FileName);
            DTEHelper.SetAsEmbeddedResource(metadataFile);
          }
          DTEHelper.SetCustomAttribute(metadataFile, HashAttributeName, hshcode.ToString());

          // Set when at least one file is rewritten and never reset to false here, so it reports
          // whether any model changed.
          this.HasMetadataChanges = true;
          this.Log.LogMessage("Model metadata file '{0}' written for {1}", model.FileName, model.LogicalName);
        }
        else {
          this.Log.LogMessage("Model metadata for {0} is unchanged", model.LogicalName);
        }
      }
    }

    private void CleanOldFiles(IList<ModelMetadataInfo> modelList) {
      // Any *.ibmmx files added to project but no longer in newly generated list should be removed since
      // they are obsolete
      var metadataFiles = DTEHelper.GetProjectItems(this._currentProject, true, 
        ( pi => pi.Name.EndsWith(".ibmmx", StringComparison.OrdinalIgnoreCase) ));

      foreach (var pi in metadataFiles) {
        // The path is read before Remove so the file can still be deleted afterwards.
        var fileNm = pi.FileNames[0];
        // Paths are compared case-insensitively; any .ibmmx item whose path matches no model is
        // removed from the project and deleted from disk.
        if (!modelList.Any(m => String.Compare(m.FileName, pi.FileNames[0], true) == 0 )) {
          pi.Remove();
          File.Delete(fileNm);
        }
      }
    }

    private IList<String> SetSilverlightLinks(IList<ModelMetadataInfo> modelList) {
      var linkFinder = new LinkProjectFinder(this._dteHelper);
      var linkProjects = new List<String>();
      foreach (var model in modelList) {
        var fileName = model.FileName;
        // Models without a resolved file are skipped.
        if (String.IsNullOrEmpty(fileName)) continue;
        var linkProject = linkFinder.FindLinkedSLProject(fileName, this._currentProject);
        if (linkProject != null) {
          // The project is reported even when the link already exists, so the output lists every
          // linked project found.
          linkProjects.Add(linkProject.FullName);
          // Called once per model with a linked project; the text check inside UpdateAssemblyInfo
          // keeps repeated calls from appending the attribute twice.
          this.UpdateAssemblyInfo(linkProject);
          // we don't remove any that are there since we need to normally remove these in a pre-build event
          // which would work better because then the linked sl project would not be locked
          if (DTEHelper.GetProjectItemByFileName(linkProject, fileName) == null) {
            var newName = Path.GetFileName(fileName);            
            var existingLinkByName = DTEHelper.GetProjectItemByName(linkProject, newName);
            // An item with the same name directly under the project (its collection's parent is
            // the project) blocks the add and produces a warning; a same-named item inside a
            // folder does not.
            if (existingLinkByName != null && existingLinkByName.Collection.Parent == existingLinkByName.ContainingProject) {
              // looks like this link actually exists so we should not try to add it.
              Log.LogWarning("A link named '{0}' already exists in project '{1}'. Could not add a link to '{2}'.", newName, linkProject.Name, fileName);
            }
            else {
              var projItem = linkProject.ProjectItems.AddFromFile(fileName);            
              DTEHelper.SetAsEmbeddedResource(projItem);
              this.Log.LogMessage("Added '{0}' as EmbeddedResource to Silverlight project '{1}'", fileName, linkProject.Name);
            }
          }
        }
      }
      return linkProjects;
    }
    
    /// <summary>
    /// Updates the AssemblyInfo of a silverlight project to add an InternalsVisibleTo attribute
    /// for System.Runtime.Serialization.
    /// </summary>
    /// <param name="linkProject"></param>
    private void UpdateAssemblyInfo(Project linkProject) {
      const String attr = "[assembly: InternalsVisibleTo(\"System.Runtime.Serialization, PublicKey=00240000048000009400000006020000002400005253413100040000010001008d56c76f9e8649383049f383c44be0ec204181822a6c31cf5eb7ef486944d032188ea1d3920763712ccb12d75fb77e9811149e6148e5d32fbaab37611c1878ddc19e20ef135d0cb2cff2bfec3d115810c3d9069638fe4be215dbf795861920e5ab6f7db2e2ceef136ac23d5dd2bf031700aec232f6c6b1c785b4305c123b37ab\")]";

      try {
        var projectItem = DTEHelper.GetProjectItemStartsWithName(linkProject, "AssemblyInfo.");
        if (projectItem != null) {
          var asmInfofileName = projectItem.FileNames[1];
          var contentSL = File.ReadAllText(asmInfofileName);
          // Matches only this exact prefix text; an attribute written with different spacing is
          // not found and the full attribute line is appended.
          var ix1 = contentSL.IndexOf("[assembly: InternalsVisibleTo(\"System.Runtime.Serialization,");
          if (ix1 == -1 ) {
            contentSL = contentSL + Environment.NewLine + attr;
            File.WriteAllText(asmInfofileName, contentSL);
            this.Log.LogMessage("Updated AssemblyInfo in linked SL project " + linkProject.Name + 
              " with InternalsVisibleTo attribute for System.Runtime.Serialization.");
          }
        }
      }
      catch {
        // Every exception is caught and logged as a plain message, so a failed AssemblyInfo update
        // never fails the build.
        this.Log.LogMessage("Unable to update AssemblyInfo with: " + attr);
      }
   }
    
    #region Helper methods

    /// <summary>
    /// Get the loaded DTE2 instance that has the project represented by the specified filename loaded.
    /// </summary>
    /// <param name="projectFileName">Project Filename to find</param>
    /// <returns>DTE object could return null if not found.</returns>
    private DTEHelper GetDTEHelper(String projectFileName) {
      var dte = DTEHelper.FindCurrentDTE();
      // No running DTE instance means no helper, which ExecuteCore reports as a warning.
      if (dte.Count == 0) return null;

      // Takes the first DTE instance that has a project whose FileName equals the given path,
      // compared case-insensitively.
      var retVal = (from dte4 in dte
                    let vsProjs = ServiceProviderHelper.GetProjects(dte4)
                    let proj = vsProjs.FirstOrDefault(p => String.Compare(p.FileName, projectFileName, true) == 0)
                    where proj != null
                    select new { DTE = dte4, Project = proj }).FirstOrDefault();

      if (retVal == null) return null;

      _currentProject = retVal.Project;
      return new DTEHelper(retVal.DTE);      
    }

    private Boolean ExecuteLocked(String name, Func<Boolean> action) {
      // The named mutex makes concurrent runs of this task in other processes wait for each other.
      using (var mutex = new Mutex(false, name)) {
        var ownsMutex = false;
        try {
          // Waits up to 30 seconds; on timeout the task logs a warning and returns false.
          ownsMutex = mutex.WaitOne((TimeSpan.FromSeconds(30)));
          if (ownsMutex) {
            // retry on Com Exceptions
            for (short i = 1; i < 4; i++) {
              try {
                return action();
              }
              catch (Exception ex) {
                if (!(ex is COMException || ex is ApplicationException || ex is IOException)) {
                  throw;
                }
                else if (i >= 3) {
                  throw;
                }
                Thread.Sleep(20);
              } 
            }
          }
          else {
            this.Log.LogWarning("EntityModelMetadataDeploy:  Could not obtain a lock to run this task.  Re-build this project for updated metadata.");
          }
        }
        finally {
          // Released only when acquired, since releasing a mutex that this thread does not own
          // throws.
          if (ownsMutex) mutex.ReleaseMutex();
        }
      }

      // Reached only when the lock was not obtained, because every loop attempt either returns or
      // throws.
      return false;
    }
    #endregion


  }
}
