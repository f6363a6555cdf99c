using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.Tests;
using FensaFen.VisualStudio.OM.CodeGenerator;
using Microsoft.VisualStudio.TextTemplating;
using VisualStudio.ProjectFolder;
using Xunit;

namespace FensaFen.VisualStudio.OM.Tests {

  /// <summary>
  /// The model's .tt run by the IDE's T4 host over a copy of the Sample project folder (the host's part as
  /// examples/VisualStudioHost does it).
  /// </summary>
  public class GeneratorTests {

    [Fact]
    public void GeneratesCSharpThatCompilesAgainstTheEntityModel() {
      var dir = Run("cs", false, tt => new LicensedTemplate(tt));
      var designer = File.ReadAllText(Path.Combine(dir, "Shop.IB.Designer.cs"));
      Assert.Contains("public partial class ShopManager : IbEm.EntityManager", designer);
      Assert.Contains("public partial class Customer : IbEm.Entity", designer);
      Assert.Contains("public partial class Address : IbEm.ComplexObject", designer);
      Assert.Contains("public enum OrderStatus", designer);
      Assert.Contains("CustomersByName", designer);
      Assert.Contains("public partial class PropertyMetadata", designer);
      Assert.Contains("IbEm.IEntityRelations", designer);
      // The designer file must carry the current template version from
      // FensaFenGuidAttribute.CurrentTemplateVersion.
      Assert.Contains("\", \"" + FensaFen.Core.FensaFenGuidAttribute.CurrentTemplateVersion + "\")]", designer);
      Assert.Contains("[module: IbCore.FensaFenLicense(", designer);
      Assert.Contains("Customer.cs", Directory.GetFiles(dir).Select(Path.GetFileName));
      // the generated files are added to the project under the template
      Assert.Contains("Shop.IB.Designer.cs", File.ReadAllText(Path.Combine(dir, "Sample.csproj")));

      // Only errors fail the test; warnings from the generated code are ignored.
      var results = Compile(dir, "Shop.IB.Designer.cs", "Customer.cs", "Order.cs");
      Assert.Empty(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
    }

    [Fact]
    public void GeneratesVisualBasicForAVbProjectSplitByMaxClassesPerFile() {
      // Renaming the project to .vbproj is what makes this a VB run. Each edit looks for the exact
      // text ib12:DataSourceKey="Shop" in the sample; if that text differs, Replace changes
      // nothing and the setting is never added.
      var dir = Run("vb", true, tt => new LicensedTemplate(tt), edmx => edmx.Replace("ib12:DataSourceKey=\"Shop\"", "ib12:DataSourceKey=\"Shop\" ib12:MaxClassesPerFile=\"2\""));
      var files = Directory.GetFiles(dir, "Shop.IB.Designer*.vb").Select(Path.GetFileName).OrderBy(f => f).ToList();
      // More than one designer file shows that the split happened; the message lists the files
      // that were found.
      Assert.True(files.Count > 1, string.Join(", ", files));
      var all = string.Concat(files.Select(f => File.ReadAllText(Path.Combine(dir, f))));
      Assert.Contains("Public Partial Class ShopManager", all);
      Assert.Contains("Inherits IbEm.EntityManager", all);
    }

    [Fact]
    public void ODataModelGetsTheIUpdatableManagerThatCompiles() {
      var dir = Run("odata", false, tt => new LicensedTemplate(tt), edmx => edmx.Replace("ib12:DataSourceKey=\"Shop\"", "ib12:DataSourceKey=\"Shop\" ib12:ODataEnabled=\"true\""));
      Assert.Contains("public partial class ShopManager : System.Data.Services.IUpdatable", File.ReadAllText(Path.Combine(dir, "ShopManager_IUpdatable.cs")));
      var results = Compile(dir, "Shop.IB.Designer.cs", "Customer.cs", "Order.cs", "ShopManager_IUpdatable.cs");
      Assert.Empty(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
    }

    [Fact]
    public void CodeFirstTemplateWritesPocoClasses() {
      var dir = Run("cf", false, tt => new LicensedCodeFirstTemplate(tt));
      var designer = File.ReadAllText(Path.Combine(dir, "Shop.IB.Designer.cs"));
      Assert.Contains("[IbAop.ProvideEntityAspect]", designer);
      Assert.Contains("public partial class Customer {", designer);
      var results = Compile(dir, "Shop.IB.Designer.cs", "Customer.cs", "Order.cs");
      Assert.Empty(results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()));
    }

    [Fact]
    public void ATemplateLoadedFromItsAssemblyGenerates() {
      // The template is loaded from this test assembly, so LicensedTemplate with its licensing
      // override is the class created.
      var dir = Run("loadfrom", false, tt => BaseDomainModelTemplate.LoadFrom<LicensedTemplate>(typeof(GeneratorTests).Assembly, tt));
      Assert.Contains("public partial class Customer : IbEm.Entity", File.ReadAllText(Path.Combine(dir, "Shop.IB.Designer.cs")));
    }

    [Fact]
    public void WithoutALicenceKeyGenerationStops() {
      // The plain DomainModelTemplate skips the licensing override, so the licence check runs and
      // must throw.
      var e = Assert.ThrowsAny<Exception>(() => Run("nolicence", false, tt => new DomainModelTemplate(tt)));
      Assert.Contains("license key was not found", e.Message);
    }

    [Fact]
    public void DoNotGenerateTemplateWritesNothing() {
      var dir = Run("dng", false, tt => new LicensedTemplate(tt), edmx => edmx.Replace("ib12:DataSourceKey=\"Shop\"", "ib12:DataSourceKey=\"Shop\" ib12:Template=\"DoNotGenerate\""));
      // The copied sample has no .cs files, so any .cs file here would have been generated.
      Assert.Empty(Directory.GetFiles(dir, "*.cs"));
    }

    private static string Run(string name, bool vb, Func<TextTransformation, BaseDomainModelTemplate> create, Func<string, string> editEdmx = null) {
      var dir = Path.Combine(Path.GetTempPath(), "omtests-" + name + "-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
      // Only top-level files are copied; subfolders of Sample are left out.
      foreach (var f in Directory.GetFiles(sample)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
      var project = Path.Combine(dir, "Sample.csproj");
      // The variable is pointed at the renamed file so the DTE opens the .vbproj.
      if (vb) { File.Move(project, Path.ChangeExtension(project, ".vbproj")); project = Path.ChangeExtension(project, ".vbproj"); }
      var edmxFile = Path.Combine(dir, "Shop.edmx");
      if (editEdmx != null) File.WriteAllText(edmxFile, editEdmx(File.ReadAllText(edmxFile)));

      var dte = new FolderDte(Path.Combine(dir, "Sample.sln"), project);
      // Create decides which template class the transformation runs.
      var tt = new Transformation { Host = new TemplateHost(dte, Path.Combine(dir, "Shop.edmx.tt")), Create = create };
      tt.TransformText();
      return dir;
    }

    private static CompilerResults Compile(string dir, params string[] files) {
      var bin = AppDomain.CurrentDomain.BaseDirectory;
      // The assembly is written into the run folder, so each run compiles to its own file.
      var options = new CompilerParameters { GenerateInMemory = false, OutputAssembly = Path.Combine(dir, "Sample.Model.dll") };
      // The FensaFen and PostSharp assemblies are referenced from the test output folder and must
      // be present there.
      options.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Core.dll", "System.Runtime.Serialization.dll", "System.ComponentModel.DataAnnotations.dll", "System.Data.Services.dll", "System.Data.Services.Client.dll",
        Path.Combine(bin, "FensaFen.Core.dll"), Path.Combine(bin, "FensaFen.EntityModel.dll"), Path.Combine(bin, "FensaFen.Validation.dll"), Path.Combine(bin, "FensaFen.Aop.dll"), Path.Combine(bin, "PostSharp.dll") });
      using (var provider = new Microsoft.CSharp.CSharpCodeProvider()) {
        return provider.CompileAssemblyFromFile(options, files.Select(f => Path.Combine(dir, f)).ToArray());
      }
    }

    /// <summary>What T4 makes of the model's .tt; the template class is chosen by the test.</summary>
    public class Transformation : TextTransformation {
      public ITextTemplatingEngineHost Host { get; set; }
      public Func<TextTransformation, BaseDomainModelTemplate> Create { get; set; }
      public override string TransformText() {
        Create(this).Generate();
        // The result is whatever the template wrote into GenerationEnvironment.
        return GenerationEnvironment.ToString();
      }
    }

    /// <summary>
    /// Test-only: begins behind the licence check by putting the state a passed check leaves, the model's
    /// cached licence key (CsdlWrapper._licenseKey), and Core's licensed state (LicenseState).
    /// </summary>
    private static void SetLicensed(EdmxWrapper edmx) {
      LicenseState.SetLicensed();
      // The field is found by name, so renaming _licenseKey in CsdlWrapper makes GetField return
      // null and this line throw.
      typeof(CsdlWrapper).GetField("_licenseKey", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(edmx.Csdl, "passed-licence-check");
    }

    public class LicensedTemplate : DomainModelTemplate {
      public LicensedTemplate(TextTransformation tt) : base(tt) { }
      /// <summary>
      /// The licensed state must be set before the base call, which runs the check.
      /// </summary>
      protected override void GenerateDomainModel(EdmxWrapper edmx) { SetLicensed(edmx); base.GenerateDomainModel(edmx); }
    }

    public class LicensedCodeFirstTemplate : DomainModelTemplateCodeFirst {
      public LicensedCodeFirstTemplate(TextTransformation tt) : base(tt) { }
      protected override void GenerateDomainModel(EdmxWrapper edmx) { SetLicensed(edmx); base.GenerateDomainModel(edmx); }
    }
  }
}
