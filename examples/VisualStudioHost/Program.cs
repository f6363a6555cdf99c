using System;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Build.Framework;
using Microsoft.Data.Entity.Design.Extensibility;
using Microsoft.VisualStudio.TemplateWizard;
using FensaFen.VisualStudio.TemplateWizards;
using Microsoft.VisualStudio.TextTemplating;
using FensaFen.VisualStudio.OM.CodeGenerator;
using VisualStudio.ProjectFolder;

namespace VisualStudioHost {
  /// <summary>
  /// Does the IDE's part for one start of the tooling over a copy of the Sample project folder:
  ///   generate [--vb|--codefirst] workDir   runs the model's .tt (Shop.edmx.tt) as the IDE's T4 host does
  ///   designer [--codefirst] workDir         loads Shop.edmx in the EDM designer, (sets the model's Template
  ///                                          property to CodeFirst,) and saves it, calling the designer extensions
  ///   buildtask workDir                       runs the EntityModelMetadataDeploy task after the Code First model
  ///                                          assembly (ShopCodeFirst.dll) is built, as msbuild does
  ///   wizard default|ntier|silverlight workDir  the New Project dialog creating the Sample project (workDir/Sample)
  ///                                          from a template whose wizard is the one named
  /// </summary>
  public static class Program {

    public static int Main(string[] args) {
      if (args.Length < 2) {
        Console.Error.WriteLine("usage: VisualStudioHost generate [--vb|--codefirst] <workDir>");
        return 2;
      }
      var workDir = Path.GetFullPath(args.Last());
      try {
        switch (args[0]) {
          case "generate": Generate(workDir, args.Contains("--vb"), args.Contains("--codefirst")); break;
          case "designer": DesignerSave(workDir, args.Contains("--codefirst") ? "CodeFirst" : null); break;
          case "buildtask": return RunBuildTask(workDir) ? 0 : 1;
          case "wizard": RunWizard(workDir, args[1]); break;
          default: throw new ArgumentException("unknown start: " + args[0]);
        }
        return 0;
      } catch (Exception e) {
        Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
        return 1;
      }
    }

    /// <summary>Copies the Sample project folder; with vb the project file is a .vbproj.</summary>
    public static string CopySample(string workDir, bool vb) {
      var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
      Directory.CreateDirectory(workDir);
      foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(workDir, Path.GetFileName(file)), true);
      var project = Path.Combine(workDir, "Sample.csproj");
      if (!vb) return project;
      var vbProject = Path.ChangeExtension(project, ".vbproj");
      File.Copy(project, vbProject, true);
      File.Delete(project);
      return vbProject;
    }

    public static void Generate(string workDir, bool vb, bool codeFirst) {
      var projectFile = CopySample(workDir, vb);
      var dte = new FolderDte(Path.Combine(workDir, "Sample.sln"), projectFile);
      var host = new TemplateHost(dte, Path.Combine(workDir, "Shop.edmx.tt"));
      var template = codeFirst ? (ModelTemplate)new CodeFirstModelTemplate { Host = host } : new ModelTemplate { Host = host };
      var output = template.TransformText();
      Console.WriteLine("template output: " + host.WriteOutput(output));
      foreach (var file in Directory.GetFiles(workDir).OrderBy(f => f)) Console.WriteLine("  " + Path.GetFileName(file));
    }

    /// <summary>
    /// The EDM designer's part: finds the designer extensions (MEF exports of the extension assembly), calls them
    /// after the model is loaded, sets a model property through the property window's extended property (when
    /// given) and calls them again before the model is saved.
    /// </summary>
    public static FolderDte DesignerSave(string workDir, string template) {
      var projectFile = CopySample(workDir, false);
      var dte = new FolderDte(Path.Combine(workDir, "Sample.sln"), projectFile);
      var edmxFile = Path.Combine(workDir, "Shop.edmx");
      var project = dte.Solution.Projects.Item(1).As<EnvDTE.Project>();
      var edmxItem = dte.Solution.FindProjectItem(edmxFile).As<EnvDTE.ProjectItem>();
      var doc = XDocument.Load(edmxFile);
      var extensions = typeof(FensaFen.VisualStudio.OM.Designer.SchemaHelper).Assembly;
      using (var container = new CompositionContainer(new AssemblyCatalog(extensions))) {
        var transforms = container.GetExportedValues<IModelTransformExtension>().ToList();
        var context = new ModelTransformExtensionContext(doc, project, edmxItem);
        transforms.ForEach(t => t.OnAfterModelLoaded(context));
        if (template != null) {
          var schema = doc.Descendants(XName.Get("Schema", "http://schemas.microsoft.com/ado/2009/11/edm")).First();
          SetProperty(container, EntityDesignerSelection.Model, schema, new PropertyExtensionContext(project, edmxItem), "Template", template);
        }
        transforms.ForEach(t => t.OnBeforeModelSaved(context));
      }
      doc.Save(edmxFile);
      Console.WriteLine(File.ReadAllText(projectFile));
      return dte;
    }

    /// <summary>
    /// Msbuild's part after the compile of the Code First model project: runs the metadata task on the built
    /// assembly, its output folder being workDir.
    /// </summary>
    public static bool RunBuildTask(string workDir) {
      var projectFile = CopySample(workDir, false);
      var assembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShopCodeFirst.dll");
      var task = new FensaFen.VisualStudio.Build.Tasks.EntityModelMetadataDeploy {
        BuildEngine = new ConsoleBuildEngine(),
        Assembly = new Microsoft.Build.Utilities.TaskItem(assembly),
        TargetFolder = new Microsoft.Build.Utilities.TaskItem(workDir),
        ProjectFile = new Microsoft.Build.Utilities.TaskItem(projectFile),
      };
      var result = task.Execute();
      Console.WriteLine("EntityModelMetadataDeploy: " + result + ", metadata changed: " + task.HasMetadataChanges);
      return result;
    }

    /// <summary>
    /// The New Project dialog's part: the template's project (the Sample project) is created in workDir/Sample and
    /// the template's wizard is called around it; templates that the wizards add come from the Templates folder.
    /// </summary>
    public static FolderDte RunWizard(string workDir, string kind) {
      IWizard wizard = kind == "ntier" ? new NTierClientProjectWizard()
        : kind == "silverlight" ? new SilverlightClientProjectWizard()
        : (IWizard)new DefaultProjectWizard();
      var replacements = new System.Collections.Generic.Dictionary<string, string> {
        { "$safeprojectname$", "Sample" }, { "$targetframeworkversion$", "4.5" }, { "$wizarddata$", "<packages />" },
      };
      var projectDir = Path.Combine(workDir, "Sample");
      var dte = new FolderDte(Path.Combine(workDir, "Sample.sln"));
      dte.Solution.TemplatesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");
      wizard.RunStarted(dte.Proxy, replacements, WizardRunKind.AsNewProject, new object[0]);
      var project = dte.Solution.AddProject(CopySample(projectDir, false));
      wizard.ProjectFinishedGenerating(project.As<EnvDTE.Project>());
      wizard.RunFinished();
      foreach (EnvDTE.Project p in dte.Solution.Projects.As<EnvDTE.Projects>()) Console.WriteLine("project: " + p.FullName);
      return dte;
    }

    /// <summary>The property window's part: sets a property of the extended property objects offered for the selection.</summary>
    public static void SetProperty(CompositionContainer container, EntityDesignerSelection selection, XElement element, PropertyExtensionContext context, string name, string value) {
      foreach (var factory in container.GetExportedValues<IEntityDesignerExtendedProperty>()) {
        var offered = factory.GetType().GetCustomAttributes<EntityDesignerExtendedPropertyAttribute>().Any(a => (a.Selection & selection) != 0);
        var component = offered ? factory.CreateProperty(element, context) : null;
        var property = component == null ? null : TypeDescriptor.GetProperties(component)[name];
        if (property != null) property.SetValue(component, property.Converter.ConvertFromString(value));
      }
    }
  }

  /// <summary>Msbuild's logger: task messages go to the console.</summary>
  public class ConsoleBuildEngine : IBuildEngine {
    public bool ContinueOnError { get { return false; } }
    public int LineNumberOfTaskNode { get { return 0; } }
    public int ColumnNumberOfTaskNode { get { return 0; } }
    public string ProjectFileOfTaskNode { get { return string.Empty; } }
    public void LogErrorEvent(BuildErrorEventArgs e) { Console.WriteLine("error: " + e.Message); }
    public void LogWarningEvent(BuildWarningEventArgs e) { Console.WriteLine("warning: " + e.Message); }
    public void LogMessageEvent(BuildMessageEventArgs e) { Console.WriteLine(e.Message); }
    public void LogCustomEvent(CustomBuildEventArgs e) { Console.WriteLine(e.Message); }
    public bool BuildProjectFile(string projectFileName, string[] targetNames, System.Collections.IDictionary globalProperties, System.Collections.IDictionary targetOutputs) { return false; }
  }

  /// <summary>What T4 makes of the model's .tt (DomainModelTemplate.tt, hostspecific).</summary>
  public class ModelTemplate : TextTransformation {
    public virtual ITextTemplatingEngineHost Host { get; set; }
    public override string TransformText() {
      new DomainModelTemplate(this).Generate();
      return GenerationEnvironment.ToString();
    }
  }

  /// <summary>What T4 makes of DomainModelTemplateCodeFirst.tt.</summary>
  public class CodeFirstModelTemplate : ModelTemplate {
    public override string TransformText() {
      new DomainModelTemplateCodeFirst(this).Generate();
      return GenerationEnvironment.ToString();
    }
  }
}
