using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FensaFen.DevTools.Orm.Tests {
  public class PackageTests {

    [Fact]
    public void MenuCommandOpensTheMapperOnTheSolutionsMappingFile() {
      // a solution whose project holds a mapping file, as the generator leaves it
      var dir = TestSupport.NewTempDir();
      OrmHelper.Initialize(new VisualStudio.StandIn.Dte());
      var root = TestSupport.NewRoot();
      TestSupport.AddTableEntity(root, "Customer", "customer", "id", "System.Int32");
      // A null connection string keeps opening from checking the class against a database.
      root.MetaDataSources[0].ConnectionString = null;  // no database to check the class against
      root.FileName = Path.Combine(dir, "Model.orm");
      root.Save(dir);
      OrmHelper.Instance.Generator.Generate(root, OrmUIType.None, false);

      // the user's part: the one-time schema options dialog is answered with its preselected choice
      var done = new System.Threading.ManualResetEvent(false);
      // The dialog is modal and blocks this thread, so a background thread closes it on its own
      // thread through BeginInvoke, polling every 100 ms until done.
      var answer = new System.Threading.Thread(() => {
        while (!done.WaitOne(100)) {
          // ToList copies OpenForms first, since closing a form changes the collection.
          foreach (var f in Application.OpenForms.Cast<Form>().ToList().OfType<DbOptionsDialog>().Where(f => f.Visible))
            f.BeginInvoke((Action)(() => f.Close()));
        }
      }) { IsBackground = true };
      answer.Start();
      using (TestSupport.Licensed()) {
        var package = VisualStudio.StandIn.Program.Open(dir);
        var dialog = Application.OpenForms.OfType<EntityGeneratorDialog>().Single();
        try {
          // This waits up to 20 × 50 ms = 1 s for the mapping to load, pumping messages meanwhile.
          for (int i = 0; i < 20 && dialog.Root == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
          Assert.True(dialog.Visible);
          Assert.False(dialog.IsDone);
          Assert.Equal(Path.Combine(dir, "Model.orm"), dialog.Root.FileName);
          Assert.Equal("Customer", dialog.Root.MetaEntities.Single().ClassName);
          // The package serves the helper's DTE as SDTE.
          Assert.Same(OrmHelper.Instance.DTE, ((IServiceProvider)package).GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)));
        } finally {
          // The closer stops first so it does not race the dialog's own close.
          done.Set();
          dialog.Close();
          dialog.Dispose();
        }
      }
    }

    [Fact]
    public void WithoutALicenceTheMapperReportsIt() {
      string shown = null;
      var done = new System.Threading.ManualResetEvent(false);
      var reader = new System.Threading.Thread(() => {
        while (!done.WaitOne(100)) {
          // The notice is recognized by its caption alone.
          foreach (var f in Application.OpenForms.Cast<Form>().ToList().Where(f => f.Visible && f.Text == "FensaFen Registration Notice")) {
            shown = f.Text;
            f.BeginInvoke((Action)(() => f.Close()));
          }
        }
      }) { IsBackground = true };
      reader.Start();
      try {
        // the constructor reports the missing licence, and after the notice the mapper does not open
        VisualStudio.StandIn.Program.Open(null);
        Assert.Equal("FensaFen Registration Notice", shown);
        Assert.Empty(Application.OpenForms.OfType<EntityGeneratorDialog>());
      } finally {
        done.Set();
        // Any mapper that did open is closed so later tests do not find it in OpenForms.
        foreach (var dialog in Application.OpenForms.OfType<EntityGeneratorDialog>().ToList()) { dialog.Close(); dialog.Dispose(); }
      }
    }
  }
}
