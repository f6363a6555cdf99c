/*
 * Template wizard for the server side of a Silverlight business application. At run start it sets
 * the $DevForceApplicationName$ token, taken from the solution global that the client wizard
 * writes before adding this project, or else derived from the project name. After generation it
 * sets the debugging properties and makes this project the startup project.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using EnvDTE;
using EnvDTE80;
using FensaFen.VisualStudio.DTE;
using Microsoft.VisualStudio.TemplateWizard;

namespace FensaFen.VisualStudio.TemplateWizards {
  public class SLBusinessServerProjectWizard : IWizard {
    private DTE2 _DTE;
    private Project _webProject;

    public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary,
        Microsoft.VisualStudio.TemplateWizard.WizardRunKind runKind, object[] customParams) {
      _DTE = (DTE2) automationObject;
      string sn;
      if (_DTE.Globals.VariableExists["DevForceApplicationName"]) {
        sn = _DTE.Globals["DevForceApplicationName"] as string;
      } else {
        sn = replacementsDictionary["$safeprojectname$"];
        // Each removal applies anywhere in the name: "WebShop.Server" becomes "WebShopServer",
        // then "ShopServer", then "Shop".
        sn=sn.Replace(".","").Replace("Web","").Replace("Server","");
      }
      // Add throws if the template run already supplied this key.
      replacementsDictionary.Add("$DevForceApplicationName$", sn);
      replacementsDictionary.Add("$silverlightversion$", TemplateFns.GetSilverlightVersion(Properties.Settings.Default.DefaultSdkVersion));
    }

    public void RunFinished() {
    }

    public bool ShouldAddProjectItem(string filePath) {
      return (true);
    }

    public void BeforeOpeningFile(ProjectItem projectItem) {
    }

    public void ProjectItemFinishedGenerating(ProjectItem projectItem) {
    }

    public void ProjectFinishedGenerating(Project project) {
      _webProject = project;
      project.Properties.Item("WebApplication.StartPageUrl").Value = "Default.aspx";
      project.Properties.Item("WebApplication.SilverlightDebugging").Value = true;
      project.Properties.Item("WebApplication.DebugStartAction").Value = 1;
      _DTE.Solution.SolutionBuild.StartupProjects = project.UniqueName;
    }
  }
}
