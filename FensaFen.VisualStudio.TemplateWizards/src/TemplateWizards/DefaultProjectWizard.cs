/*
 * Template wizard that installs the NuGet packages named in the template's wizard data into the
 * generated project. RunStarted builds the installer from the replacement values, and
 * ProjectFinishedGenerating later hands it the new project.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TemplateWizard;

namespace FensaFen.VisualStudio.TemplateWizards {
  public class DefaultProjectWizard : IWizard {
    private PackageInstaller _packageInstaller;

    public void RunStarted(Object automationObject, Dictionary<String, String> replacementsDictionary, WizardRunKind runKind, Object[] customParams) {
      _packageInstaller = new PackageInstaller(automationObject, replacementsDictionary);
    }

    public void ProjectFinishedGenerating(EnvDTE.Project project) {
      _packageInstaller.InstallNugetPackages(project);
    }

    #region NOT USED

    public void RunFinished() {

    }

    /// <summary>
    /// Returning true keeps every item the template defines.
    /// </summary>
    public bool ShouldAddProjectItem(String filePath) {
      return true;
    }

    public void BeforeOpeningFile(EnvDTE.ProjectItem projectItem) {

    }

    public void ProjectItemFinishedGenerating(EnvDTE.ProjectItem projectItem) {

    }
    #endregion

  }
}
