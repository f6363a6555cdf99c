/*
 * Implements a Visual Studio template wizard for a Silverlight server web project. RunStarted
 * keeps the DTE object and fills the $DevForceApplicationName$ and $silverlightversion$ tokens,
 * taking them from solution globals when they exist and deriving defaults otherwise. It also
 * builds a PackageInstaller over the same replacements. ProjectFinishedGenerating then sets the
 * start page and Silverlight debugging, makes the project the startup project and installs NuGet
 * packages. It depends on RunStarted having set both fields first.
 */
namespace FensaFen.VisualStudio.TemplateWizards {
  using System;
  using System.Collections.Generic;
  using EnvDTE;
  using EnvDTE80;
  using FensaFen.VisualStudio.TemplateWizards.Properties;
  using Microsoft.VisualStudio.TemplateWizard;

  public class SilverlightServerProjectWizard : IWizard {

    private DTE2 _DTE;
    private PackageInstaller _packageInstaller;

    public void RunStarted(Object automationObject, Dictionary<String, String> replacementsDictionary, WizardRunKind runKind, object[] customParams) {
      // Called by Visual Studio
      _DTE = (DTE2) automationObject;

      String safename;
      if (_DTE.Globals.VariableExists["DevForceApplicationName"]) {
        safename = _DTE.Globals["DevForceApplicationName"] as String;
      } else {
        // strip default namespace from project safename
        safename = replacementsDictionary["$safeprojectname$"];
        // Every occurrence of each piece is removed, not only a suffix: MyServerApp.Web becomes
        // MyServerAppWeb, then MyServerApp, then MyApp.
        safename = safename.Replace(".", "").Replace("Web", "").Replace("Server", "");
      }

      String sversion;
      if (_DTE.Globals.VariableExists["silverlightversion"]) {
        // started from SL wizard
        sversion = _DTE.Globals["silverlightversion"] as String;
      } else {
        sversion = TemplateFns.GetSilverlightVersion(Settings.Default.DefaultSdkVersion);
      }

      // Dictionary.Add throws if either token is already present in the replacements.
      replacementsDictionary.Add("$DevForceApplicationName$", safename);
      replacementsDictionary.Add("$silverlightversion$", sversion);

      this._packageInstaller = new PackageInstaller(automationObject, replacementsDictionary);
    }

    public void RunFinished() {}

    public Boolean ShouldAddProjectItem(String filePath) {
      // Called by Visual Studio.
      return true;
    }

    public void BeforeOpeningFile(ProjectItem projectItem) {}

    public void ProjectItemFinishedGenerating(ProjectItem projectItem) {}

    public void ProjectFinishedGenerating(Project project) {
      // Called by Visual Studio.
      project.Properties.Item("WebApplication.StartPageUrl").Value = "Default.aspx";
      project.Properties.Item("WebApplication.SilverlightDebugging").Value = true;
      project.Properties.Item("WebApplication.DebugStartAction").Value = 1;
      this._DTE.Solution.SolutionBuild.StartupProjects = project.UniqueName;
      _packageInstaller.InstallNugetPackages(project);
    }

  }

}
