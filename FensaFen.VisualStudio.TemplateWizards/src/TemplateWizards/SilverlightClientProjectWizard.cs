/*
 * Template wizard for a Silverlight client that also adds a companion web server project and links
 * the two. RunStarted checks that Silverlight and its SDK are present and that the authorization
 * check passes. It then records the application name in DTE globals and swaps in the Silverlight
 * target framework for the client. After the client is generated, RunFinished adds the server
 * project, links it to the client, and makes it the startup project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TemplateWizard;
using EnvDTE;
using EnvDTE80;
using FensaFen.Core;
using FensaFen.VisualStudio.DTE;

namespace FensaFen.VisualStudio.TemplateWizards {

  public class SilverlightClientProjectWizard: IWizard {
    private DTE2 _DTE;
    private Project _clientProject;
    private String _webTargetFramework;
    private PackageInstaller _packageInstaller;

    public void RunStarted(Object automationObject, Dictionary<String, String> replacementsDictionary, WizardRunKind runKind, Object[] customParams) {
      if (!TemplateFns.IsSilverlightInstalled() || !TemplateFns.IsSilverlightSDKInstalled())
        throw new NotSupportedException("Silverlight is not installed.");
      if (!AuthHelper.Instance.IsAuthorizedFor(AuthorizationRight.SilverLight))
        throw new NotSupportedException("Your DevForce license does not support Silverlight development.  Contact FensaFen for more information.");

      _packageInstaller = new PackageInstaller(automationObject, replacementsDictionary);

      _DTE = (DTE2) automationObject;

      var projectName = replacementsDictionary["$safeprojectname$"];
      _DTE.Globals["DevForceApplicationName"] = projectName;

      // The web project needs the framework chosen in the dialog, so it is saved before the key is
      // overwritten with the Silverlight framework for the client template.
      _webTargetFramework = replacementsDictionary["$targetframeworkversion$"];
      String silverlightTargetFramework = TemplateFns.GetTargetFrameworkVersion();
      // A null or empty Silverlight framework aborts the wizard with NotSupportedException.
      if (!String.IsNullOrEmpty(silverlightTargetFramework)) {
        replacementsDictionary["$targetframeworkversion$"] = silverlightTargetFramework;
        _DTE.Globals["silverlightversion"] = TemplateFns.GetSilverlightVersion(silverlightTargetFramework);
      } else
        throw new NotSupportedException("Only Silverlight version 5 is supported by DevForce 2012.");
    }

    public void RunFinished() {
      AddServerProject();
    }

    public bool ShouldAddProjectItem(String filePath) {
      return true;
    }

    public void BeforeOpeningFile(ProjectItem projectItem) {
      
    }

    public void ProjectItemFinishedGenerating(EnvDTE.ProjectItem projectItem) {

    }

    public void ProjectFinishedGenerating(EnvDTE.Project project) {
      _clientProject = project;
      _packageInstaller.InstallNugetPackages(project);
    }

    /// <summary>
    /// Instantiate and configure the web project in the solution.
    /// </summary>
    private void AddServerProject() {

      var solution = (Solution2)_DTE.Solution;

      string clientLanguage = TemplateFns.GetLanguageFromProjectFileName(_clientProject.FileName);

      string codeFileExtension = TemplateFns.GetCodeFileExtension(clientLanguage);

      string templateFileName = String.Format(@"{0}\DevForceSLAppServer{1}.zip", "DevForce 2012", codeFileExtension);

      string projectTemplate = solution.GetProjectTemplate(templateFileName, clientLanguage);

      String templateDefinition = projectTemplate +
        String.Format("|$targetframeworkversion$={0}", _webTargetFramework);

      // The server project is named after the client plus Web and placed beside the client's
      // folder; for example, C:\Sln\App\App.csproj gives C:\Sln\AppWeb.
      var serverProjectName = _clientProject.Name + "Web";
      var solutionPath = Path.GetDirectoryName(Path.GetDirectoryName(_clientProject.FileName));
      var webProjectPath = Path.Combine(solutionPath, serverProjectName);

      solution.AddFromTemplate(templateDefinition, webProjectPath, serverProjectName, false);

      // The newly added project is taken as the last entry in the solution's Projects collection,
      // whose indexes start at 1.
      var serverProject = solution.Projects.Item(solution.Projects.Count);

      Link(_clientProject, serverProject);

      solution.SolutionBuild.StartupProjects = serverProject.UniqueName;
    }

    /// <summary>
    /// Finds both hierarchies by project name, then calls LinkToSilverlightProject on the web
    /// hierarchy through reflection with ClientBin as the folder. Any failure, including a missing
    /// assembly or type, leaves the projects unlinked without an error.
    /// </summary>
    private void Link(Project clientProject, Project webProject) {
      try {
        var hClient = ServiceProviderHelper.GetVsHierarchy(clientProject, _DTE);
        var hWeb = ServiceProviderHelper.GetVsHierarchy(webProject, _DTE);
        System.Reflection.Assembly wa = System.Reflection.Assembly.Load("Microsoft.VisualStudio.Web.Application");
        var svPjType = wa.GetType("Microsoft.VisualStudio.Web.Silverlight.IVsSilverlightProjectConsumer");
        var linkMethod = svPjType.GetMethod("LinkToSilverlightProject");
        linkMethod.Invoke(hWeb, new object[] { "ClientBin", true, false, hClient });
      } catch { /*Silently ignore all errors*/ }
    }
  }
}
