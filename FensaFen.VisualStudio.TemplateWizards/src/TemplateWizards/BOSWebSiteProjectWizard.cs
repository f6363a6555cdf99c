/*
 * Template wizard for a web site project. It keeps the automation object at run start, and once
 * the project is generated it reads whether the built-in web server is enabled; if so, it turns
 * off the dynamic port and pins the port to 9009. Every template item is added.
 */
using System.Collections.Generic;

using EnvDTE;
using EnvDTE80;
using FensaFen.VisualStudio.DTE;
using Microsoft.VisualStudio.TemplateWizard;
using FensaFen.Core;
using System.IO;

namespace FensaFen.VisualStudio.TemplateWizards
{
  public class BOSWebSiteProjectWizard : IWizard
  {
    private DTE2 _DTE;

    public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary,
        Microsoft.VisualStudio.TemplateWizard.WizardRunKind runKind, object[] customParams)
    {
      _DTE = (DTE2)automationObject;
    }

    public void RunFinished()
    {
    }

    public bool ShouldAddProjectItem(string filePath)
    {
      return (true);
    }

    public void BeforeOpeningFile(ProjectItem projectItem)
    {
    }

    public void ProjectItemFinishedGenerating(ProjectItem projectItem)
    {
    }

    public void ProjectFinishedGenerating(Project project)
    {
      // The cast assumes the property exists and holds a bool; a missing property or another value
      // type makes this callback throw.
      var enablVsWebServerDynPort =
         (bool)project.Properties.Item("EnableVsWebServer").Value;
      if (enablVsWebServerDynPort)
      {
        project.Properties.Item("EnableVsWebServerDynamicPort").Value = false;
        project.Properties.Item("VsWebServerPort").Value = 9009;
      }
    }

    private void AddReferences(Project project)
    {
      try
      {
        // add IBCore reference
        var fileName = "FensaFen.Core.dll";
        var from = Path.Combine(InternalFns.GetFensaFenExecutablesPath(
             InternalFns.FensaFenExecutableType.Assemblies), fileName);
        // get_FileNames(0) gives the path of the bin folder item; File.Copy throws if the file is
        // already there, and the empty catch discards that and any other error.
        var to = Path.Combine(project.ProjectItems.Item("bin").get_FileNames(0), fileName);
        File.Copy(from, to);
      }
      catch { }
    }

  }

}
