using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TextTemplating;
using FensaFen.VisualStudio.OM.CodeGenerator;
using VisualStudio.ProjectFolder;

namespace VisualStudioHost {
  /// <summary>
  /// Does the IDE's part for one start of the tooling over a copy of the Sample project folder:
  ///   generate [--vb|--codefirst] workDir   runs the model's .tt (Shop.edmx.tt) as the IDE's T4 host does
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
