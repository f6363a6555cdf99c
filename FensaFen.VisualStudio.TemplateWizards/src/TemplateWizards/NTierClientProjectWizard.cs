using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TemplateWizard;
using EnvDTE;
using EnvDTE80;

namespace FensaFen.VisualStudio.TemplateWizards {
  /// <summary>
  /// Client wizard that installs packages, then adds a web server project and points the client's
  /// App.config at the server port.
  /// </summary>
  public class NTierClientProjectWizard : IWizard {
    private DTE2 _DTE;
    private Project _clientProject;
    private String _webTargetFramework;
    private PackageInstaller _packageInstaller;

    public void RunStarted(Object automationObject, Dictionary<String, String> replacementsDictionary, WizardRunKind runKind, Object[] customParams) {
      _DTE = (DTE2)automationObject;
      _packageInstaller = new PackageInstaller(automationObject, replacementsDictionary);

      // Saved so the server project is created for the same target framework as the client.
      _webTargetFramework = replacementsDictionary["$targetframeworkversion$"];        
    }

    public void RunFinished() {
      // Runs after ProjectFinishedGenerating, which is what sets _clientProject.
      Project serverProject = AddServerProject();
      SetServiceAddress(_clientProject, serverProject);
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
    /// Instantiate and configure the web project in the ntier solution.
    /// </summary>
    private Project AddServerProject() {

      var solution = (Solution2)_DTE.Solution;

      string clientLanguage = TemplateFns.GetLanguageFromProjectFileName(_clientProject.FileName);

      string codeFileExtension = TemplateFns.GetCodeFileExtension(clientLanguage);

      // The template file name depends on the client language, e.g. a ".cs" extension selects
      // "BOSWebAppLite.cs.zip".
      string templateFileName = string.Format(@"{0}\BOSWebAppLite{1}.zip", "DevForce 2012", codeFileExtension);

      string projectTemplate = solution.GetProjectTemplate(templateFileName, clientLanguage);

      // Passes the target framework into the server template as a replacement parameter.
      String templateDefinition = projectTemplate +
        String.Format("|$targetframeworkversion$={0}", _webTargetFramework);

      var serverProjectName = _clientProject.Name + "Web";
      // Two directory levels up from the project file, so the server project becomes a sibling
      // folder of the client.
      var solutionPath = Path.GetDirectoryName(Path.GetDirectoryName(_clientProject.FileName));
      var webProjectPath = Path.Combine(solutionPath, serverProjectName);

      solution.AddFromTemplate(templateDefinition, webProjectPath, serverProjectName, false);

      // Takes the newly added project to be the last entry in the solution.
      return solution.Projects.Item(solution.Projects.Count);
    }

    /// <summary>
    /// Change the URL used by the client to point to the IISExpress server just created.
    /// </summary>
    /// <param name="clientProject">The client project</param>
    /// <param name="serverProject">The server project.</param>
    private void SetServiceAddress(EnvDTE.Project clientProject, EnvDTE.Project serverProject) {
      // Any failure leaves App.config unchanged and is not reported.
      try {
        Property prop;

        // Only if the NTier project is set to use IISExpress (the default value)
        prop = serverProject.Properties.Item("WebApplication.IsUsingIISExpress");
        var isUsingIIS = prop != null ? (Boolean)prop.Value : false;
        if (!isUsingIIS) return;

        prop = serverProject.Properties.Item("WebApplication.IISUrl");
        string url = prop != null ? (String)prop.Value : String.Empty;
        if (String.IsNullOrEmpty(url)) return;

        var projItem = clientProject.ProjectItems.Item("App.config");
        if (projItem == null) return;

        // get the port number of the URL
        string portNumber = url.Substring(url.LastIndexOf(":") + 1).Replace("/", "");

        // now change URL in app.config to point to the IISExpress server of the just-created web project.
        string fileName = projItem.FileNames[1];
        string appConfig = File.ReadAllText(fileName);
        // Only an exact serverPort="9009" entry is replaced; if it is absent the file is written
        // back unchanged.
        string serverPortTxt = "serverPort=\"9009\"";
        string newEndpointUrl = String.Format("serverPort=\"{0}\"", portNumber);
        appConfig = appConfig.Replace(serverPortTxt, newEndpointUrl);
        File.WriteAllText(fileName, appConfig);
      } catch {
        // nothing to do
      }

    }

  }
}
