using System;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FensaFen.Tests;
using Microsoft.Data.Entity.Design.Extensibility;
using VisualStudio.ProjectFolder;
using VisualStudioHost;
using Xunit;

namespace FensaFen.VisualStudio.OM.Designer.Tests {

  /// <summary>The EDM designer's part as examples/VisualStudioHost does it, over a copy of the Sample project.</summary>
  public class DesignerExtensionTests {
    private static readonly XNamespace Ib = "http://www.fensafen.com/edm/2012";
    private static readonly XNamespace Ssdl = "http://schemas.microsoft.com/ado/2009/11/edm/ssdl";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts in the licensed state.
    /// </summary>
    public DesignerExtensionTests() { LicenseState.SetLicensed(); }

    [Fact]
    public void SaveWithCodeFirstTemplateReplacesTheTtAndFixesTheStoreGeneratedMismatch() {
      var dir = NewDir();
      Program.DesignerSave(dir, "CodeFirst");

      var tt = File.ReadAllText(Path.Combine(dir, "Shop.edmx.tt"));
      Assert.Contains("new DomainModelTemplateCodeFirst(this).Generate();", tt);
      Assert.Contains("Generates the code of Shop.edmx", tt);
      var project = XDocument.Load(Path.Combine(dir, "Sample.csproj")).ToString();
      Assert.Contains("<TemplateName>DomainModelTemplateCodeFirst</TemplateName>", project);
      Assert.DoesNotContain("EntityModelCodeGenerator", project);

      var edmx = XDocument.Load(Path.Combine(dir, "Shop.edmx"));
      // Single fails if no EntityContainer, or more than one, carries the Template annotation.
      Assert.Equal("CodeFirst", edmx.Descendants().Single(e => e.Name.LocalName == "EntityContainer" && e.Attribute(Ib + "Template") != null).Attribute(Ib + "Template").Value);
      // The store-side OrderId of tblOrder must end up as Identity and carry the comment the save
      // leaves on a fixed mismatch.
      var order = edmx.Descendants(Ssdl + "EntityType").Single(e => (string)e.Attribute("Name") == "tblOrder")
        .Elements(Ssdl + "Property").Single(e => (string)e.Attribute("Name") == "OrderId");
      Assert.Equal("Identity", (string)order.Attribute("StoreGeneratedPattern"));
      Assert.Contains(order.Nodes().OfType<XComment>(), c => c.Value.Contains("CSDL/SSDL mismatch - fixed"));
    }

    [Fact]
    public void SaveWithStandardTemplateKeepsTheTtAndRecordsItsTemplateName() {
      var dir = NewDir();
      // The original .tt from the Sample folder in the test output is the baseline, so any rewrite
      // of the copy fails the test.
      var before = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample", "Shop.edmx.tt"));
      Program.DesignerSave(dir, null);
      Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "Shop.edmx.tt")));
      Assert.Contains("<TemplateName>DomainModelTemplate</TemplateName>", File.ReadAllText(Path.Combine(dir, "Sample.csproj")));
    }

    [Fact]
    public void PropertyExtensionsWriteAndReadTheirAnnotations() {
      var dir = NewDir();
      Program.CopySample(dir, false);
      var doc = XDocument.Load(Path.Combine(dir, "Shop.edmx"));
      var csdl = (XNamespace)"http://schemas.microsoft.com/ado/2009/11/edm";
      var context = new PropertyExtensionContext(null, null);
      // Parts are discovered from the assembly that holds SchemaHelper; disposing the container
      // releases the parts it created.
      using (var container = new CompositionContainer(new AssemblyCatalog(typeof(SchemaHelper).Assembly))) {
        var schema = doc.Descendants(csdl + "Schema").First();
        var customer = schema.Elements(csdl + "EntityType").First(e => (string)e.Attribute("Name") == "Customer");
        // On the designer surface the Schema element is passed, but the value is expected on its
        // EntityContainer.
        Program.SetProperty(container, EntityDesignerSelection.DesignerSurface, schema, context, "MaxClassesPerFile", "7");
        Program.SetProperty(container, EntityDesignerSelection.EntityType, customer, context, "CanQuery", "False");

        Assert.Equal("7", (string)schema.Element(csdl + "EntityContainer").Attribute(Ib + "MaxClassesPerFile"));
        Assert.Equal("False", (string)customer.Attribute(Ib + "CanQuery"));
        // Setting CanQuery must not write CanSave as well.
        Assert.Null(customer.Attribute(Ib + "CanSave"));
        Assert.Equal("False", Read(container, EntityDesignerSelection.EntityType, customer, context, "CanQuery"));
        Assert.Equal("7", Read(container, EntityDesignerSelection.DesignerSurface, schema, context, "MaxClassesPerFile"));
      }
    }

    [Fact]
    public void ModelSettingsAreReadWhenTheEntityContainerIsSelected() {
      var dir = NewDir();
      Program.CopySample(dir, false);
      var doc = XDocument.Load(Path.Combine(dir, "Shop.edmx"));
      var csdl = (XNamespace)"http://schemas.microsoft.com/ado/2009/11/edm";
      var context = new PropertyExtensionContext(null, null);
      using (var container = new CompositionContainer(new AssemblyCatalog(typeof(SchemaHelper).Assembly))) {
        var entityContainer = doc.Descendants(csdl + "EntityContainer").Single();
        // The attribute is written directly, so only the read path is tested and SetProperty is
        // not used.
        entityContainer.SetAttributeValue(Ib + "MaxClassesPerFile", "7");

        Assert.Equal("7", Read(container, EntityDesignerSelection.DesignerSurface, entityContainer, context, "MaxClassesPerFile"));
      }
    }

    [Fact]
    public void AnExistingModelLoadedAfterAWizardModelIsEnabledForDevForce() {
      var dir = NewDir();
      var projectFile = Program.CopySample(dir, false);
      var dte = new FolderDte(Path.Combine(dir, "Sample.sln"), projectFile);
      var project = dte.Solution.Projects.Item(1).As<EnvDTE.Project>();
      var edmxItem = dte.Solution.FindProjectItem(Path.Combine(dir, "Shop.edmx")).As<EnvDTE.ProjectItem>();
      using (var container = new CompositionContainer(new AssemblyCatalog(typeof(SchemaHelper).Assembly))) {
        var transform = container.GetExportedValues<IModelTransformExtension>().Single();
        // The wizard hook runs first, and the first load stands for the model the wizard produced.
        // The second load checks that an existing model opened afterwards is still enabled.
        container.GetExportedValues<IModelGenerationExtension>().Single().OnAfterModelGenerated(new ModelGenerationExtensionContext(WizardKind.Generate));
        transform.OnAfterModelLoaded(new ModelTransformExtensionContext(ModelWithoutDevForceSettings(dir), project, edmxItem));

        var existing = ModelWithoutDevForceSettings(dir);
        transform.OnAfterModelLoaded(new ModelTransformExtensionContext(existing, project, edmxItem));

        var entityContainer = existing.Descendants((XNamespace)"http://schemas.microsoft.com/ado/2009/11/edm" + "EntityContainer").Single();
        Assert.Equal("true", (string)entityContainer.Attribute(Ib + "DevForceEnabled"));
      }
    }

    /// <summary>The sample model as a model not yet opened with the extension: no ib12 declaration, no DevForceEnabled.</summary>
    private static XDocument ModelWithoutDevForceSettings(string dir) {
      var doc = XDocument.Load(Path.Combine(dir, "Shop.edmx"));
      // Removing the xmlns:ib12 declaration as well as DevForceEnabled makes the file look as if
      // the extension never opened it.
      doc.Descendants().Attributes().Where(a => a.Name == XNamespace.Xmlns + "ib12" || a.Name == Ib + "DevForceEnabled").Remove();
      return doc;
    }

    private static string Read(CompositionContainer container, EntityDesignerSelection selection, XElement element, PropertyExtensionContext context, string name) {
      // Keeps the property factories whose Selection flags overlap the given selection and builds
      // their objects for the element. The named property is then read as a string through
      // TypeDescriptor. Single throws if no object exposes the name, or more than one does.
      return container.GetExportedValues<IEntityDesignerExtendedProperty>()
        .Where(f => f.GetType().GetCustomAttributes(typeof(EntityDesignerExtendedPropertyAttribute), false).Cast<EntityDesignerExtendedPropertyAttribute>().Any(a => (a.Selection & selection) != 0))
        .Select(f => f.CreateProperty(element, context)).Where(c => c != null)
        .Select(c => new { c, p = TypeDescriptor.GetProperties(c)[name] }).Where(x => x.p != null)
        .Select(x => x.p.Converter.ConvertToString(x.p.GetValue(x.c))).Single();
    }

    private static string NewDir() {
      return Path.Combine(Path.GetTempPath(), "designertests-" + Guid.NewGuid().ToString("N"));
    }
  }
}
