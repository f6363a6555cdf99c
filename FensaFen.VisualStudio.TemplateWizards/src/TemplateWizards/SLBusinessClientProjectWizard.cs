using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using FensaFen.VisualStudio.DTE;
using Microsoft.VisualStudio.TemplateWizard;
using FensaFen.Core;

namespace FensaFen.VisualStudio.TemplateWizards {
  /// <summary>
  /// Wizard for the Silverlight client project; it adds and links the web server project once the
  /// client template has run.
  /// </summary>
  public class SLBusinessClientProjectWizard : IWizard {
    private DTE2 _DTE;
    private Project _clientProject;

    public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary,
        WizardRunKind runKind, object[] customParams) {
      // Check for silverlight installation.
      if (!TemplateFns.IsSilverlightInstalled() || !TemplateFns.IsSilverlightSDKInstalled()) {
        // Both the runtime and the SDK are required; failing either check aborts the template
        // before anything is created.
        throw new ApplicationException("Silverlight is not installed.");
      }
      // Check for SL license.
      if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.SilverLight)) {
        throw new ApplicationException("Your DevForce license does not support Silverlight development.  Contact FensaFen for more information.");
      }
      _DTE = (DTE2) automationObject;
      var safeName = replacementsDictionary["$safeprojectname$"];
      // Stored in globals so the server wizard, run later in a separate instance, picks up the
      // same names.
      _DTE.Globals["DevForceApplicationName"] = safeName;
      replacementsDictionary.Add("$DevForceApplicationName$", safeName);
      // The server project name is the client name plus ".Web", e.g. "Acme" gives "Acme.Web".
      var safeServerPrjName = safeName + ".Web";
      _DTE.Globals["safeserverprojectname"] = safeServerPrjName;
      replacementsDictionary.Add("$safeserverprojectname$", safeServerPrjName);
    }

    /// <summary>
    /// The server project is added here rather than in ProjectFinishedGenerating because the client
    /// project must exist first to supply its language and folder.
    /// </summary>
    public void RunFinished() {
      // Needed, even in a SL 4.0 only world, for the VM wizard to work.
      AddServerProject();
      // Finally force a build.
      _DTE.Solution.SolutionBuild.Build(false);
    }

    public bool ShouldAddProjectItem(string filePath) {
      return (true);
    }

    public void BeforeOpeningFile(ProjectItem projectItem) {
    }

    public void ProjectItemFinishedGenerating(ProjectItem projectItem) {
    }

    public void ProjectFinishedGenerating(Project project) {
      _clientProject = project;
    }

    private void AddServerProject() {
      var solution = _DTE.Solution as Solution2;

      // Get the server project name from the globals.
      var serverPrjName = _DTE.Globals["safeserverprojectname"].ToString();

      // Get server project info and add it to the solution
      var language = TemplateFns.GetLanguageFromProjectFileName(_clientProject.FileName);
      var codeFileExtension = TemplateFns.GetCodeFileExtension(language);

      // The template file name ends in the code file extension returned for the client's language.
      string templateName = String.Format("SLBusinessAppServer{0}.zip", codeFileExtension);
      var serverTemplateFile = solution.GetProjectTemplate(templateName, language);

      // Add server project to solution.
      var destinationPath = Path.Combine(
          Path.GetDirectoryName(Path.GetDirectoryName(_clientProject.FileName)),
          serverPrjName);
      solution.AddFromTemplate(serverTemplateFile, destinationPath, serverPrjName, false);

      // Link client to server project.
      var serverProject = solution.Projects.Item(solution.Projects.Count);
      Link(_clientProject, serverProject);

      // Additional fix ups
      FixupFileLinks(_clientProject, serverProject, codeFileExtension);
    }

    private void Link(Project clientProject, Project webProject) {
      try {
        var sprj = ServiceProviderHelper.GetVsHierarchy(clientProject, _DTE) as
            Microsoft.VisualStudio.Web.Silverlight.IVsSilverlightProject;

        var wprj = ServiceProviderHelper.GetVsHierarchy(webProject, _DTE) as
            Microsoft.VisualStudio.Web.Silverlight.IVsSilverlightProjectConsumer;
        // Exceptions the only way to detect failure here is to reflect ms internal types.
        if (wprj != null && sprj != null) {
          // Outputs are copied into ClientBin of the web project without adding them as project
          // items.
          wprj.LinkToSilverlightProject("ClientBin", true/*copy*/, false/*add to web*/, sprj);
        }
      } catch { } // Really nothing to do here.
    }

    private void FixupFileLinks(Project clientProject, Project webProject, string codeFileExt) {
      var models = clientProject.ProjectItems.Item("Models");
      // These model files are linked from the web project into the client so both compile the same
      // source; the Models and Login folders must already exist in the client template.
      AddLink(String.Format("User.{0}",codeFileExt), webProject, models);
      var login = models.ProjectItems.Item("Login");
      AddLink(String.Format("CreateUserResult.{0}", codeFileExt), webProject, login);
      AddLink(String.Format("RegistrationData.{0}", codeFileExt), webProject, login);
      AddLink(String.Format("VerifiableObject.{0}", codeFileExt), webProject, login);

      var web = clientProject.ProjectItems.AddFolder("Web", null);
      var resources = web.ProjectItems.AddFolder("Resources", null);

      // Using "public" resources so that we can use xaml bindings to get at the values.
      // Not using them yet but it's nice to have the access just in case.
      var registrationDataResources = AddLink("RegistrationDataResources.resx", webProject, resources);
      registrationDataResources.Properties.Item("CustomTool").Value="PublicResXFileCodeGenerator";

      var validationErrorResources = AddLink("ValidationErrorResources.resx", webProject, resources);
      validationErrorResources.Properties.Item("CustomTool").Value = "PublicResXFileCodeGenerator";

      var solutionExplorer = _DTE.ToolWindows.SolutionExplorer;
      // Assumes the client project is the first child of the solution node in Solution Explorer.
      solutionExplorer.UIHierarchyItems.Item(1).UIHierarchyItems.Item(1).UIHierarchyItems.Item
        ("Models").UIHierarchyItems.Expanded = false;
      solutionExplorer.UIHierarchyItems.Item(1).UIHierarchyItems.Item(1).UIHierarchyItems.Item
        ("Web").UIHierarchyItems.Expanded = false;

    }

    private static ProjectItem AddLink(
      string fileName,
      Project sourceProject,
      ProjectItem target
    ) {
      // Searches the whole solution by name, so a duplicate file name elsewhere could be picked; a
      // missing file throws.
      var found = sourceProject.DTE.Solution.FindProjectItem(fileName);
      return target.ProjectItems.AddFromFile(found.get_FileNames(0));
    }

  }
}
