using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace FensaFen.DevTools.Orm.Tests {
  public class GeneratorTests {

    [Fact]
    public void GenerateRendersTheClassesIntoTheProjectAndAddsTheReferences() {
      var dir = TestSupport.NewTempDir();
      OrmHelper.Initialize(new VisualStudio.StandIn.Dte());
      var root = TestSupport.NewRoot();
      var customer = TestSupport.AddTableEntity(root, "Customer", "customer", "id", "System.Int32", "full_name", "System.String");
      var order = TestSupport.AddTableEntity(root, "Order", "orders", "id", "System.Int32", "customer_id", "System.Int32");
      customer.MetaProperties[1].AllowNull = true;
      // The relation is given by property names (Id, CustomerId), not column names.
      TestSupport.AddRelation(root, customer, "Id", order, "CustomerId");
      root.FileName = Path.Combine(dir, "Model.orm");
      // The mapping file must exist at root.FileName before generating beside it.
      root.Save(dir);

      OrmHelper.Instance.Generator.Generate(root, OrmUIType.None, false);

      // the project the generator made beside the mapping file, in a solution of the same name
      var project = XElement.Load(Path.Combine(dir, "Model.csproj"));
      var compiled = project.Descendants("Compile").ToDictionary(e => (string)e.Attribute("Include"));
      // Each entity yields X.cs and XDataRow.cs, plus one EntityRelations.cs for all relations.
      Assert.Equal(new[] { "Customer.cs", "CustomerDataRow.cs", "EntityRelations.cs", "Order.cs", "OrderDataRow.cs" }, compiled.Keys.OrderBy(k => k).ToArray());
      // The data row file nests under its class file.
      Assert.Equal("Customer.cs", (string)compiled["CustomerDataRow.cs"].Element("DependentUpon"));
      // "Orm:Auto:" marks generated files and "Orm:User:" the mapping file, both tied to this
      // mapping's Guid.
      Assert.Equal("Orm:Auto:" + root.Guid, (string)compiled["EntityRelations.cs"].Element("CustomToolNamespace"));
      Assert.Equal("Orm:User:" + root.Guid, (string)project.Descendants("None").Single(e => (string)e.Attribute("Include") == "Model.orm").Element("CustomToolNamespace"));
      Assert.Equal(new[] { "FensaFen.Persistence", "FensaFen.Util", "System.Data", "System.Xml" },
        project.Descendants("Reference").Select(e => (string)e.Attribute("Include")).OrderBy(n => n).ToArray());
      Assert.Contains("Model.csproj", File.ReadAllText(Path.Combine(dir, "Model.sln")));

      // the rendered classes compile against the classic persistence
      var bin = AppDomain.CurrentDomain.BaseDirectory;
      // The assembly is written to the temp folder, not loaded into the test domain.
      var options = new CompilerParameters(new[] { "System.dll", "System.Data.dll", "System.Xml.dll",
        Path.Combine(bin, "FensaFen.Persistence.dll"), Path.Combine(bin, "FensaFen.Persistence.Rdb.dll"),
        Path.Combine(bin, "FensaFen.Util.dll"), Path.Combine(bin, "FensaFen.Rdb.dll") }) { GenerateInMemory = false,
        OutputAssembly = Path.Combine(dir, "Model.dll") };
      var results = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromFile(options,
        compiled.Keys.Select(k => Path.Combine(dir, k)).ToArray());
      Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>().Select(e => e.ToString())));
      // Column full_name becomes property FullName.
      Assert.Contains("public virtual System.String FullName", File.ReadAllText(Path.Combine(dir, "CustomerDataRow.cs")));
    }
  }
}
