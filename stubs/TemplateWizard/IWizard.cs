// Stand-in for Microsoft.VisualStudio.TemplateWizard: the interface the New Project dialog calls on a
// template's wizard.
using System.Collections.Generic;
using EnvDTE;

namespace Microsoft.VisualStudio.TemplateWizard {

  public enum WizardRunKind { AsNewItem, AsMultiProject, AsNewProject }

  public interface IWizard {
    void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams);
    void ProjectFinishedGenerating(Project project);
    void ProjectItemFinishedGenerating(ProjectItem projectItem);
    bool ShouldAddProjectItem(string filePath);
    void BeforeOpeningFile(ProjectItem projectItem);
    void RunFinished();
  }
}
