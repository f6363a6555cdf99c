using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms.DevExpressControls;
using FensaFen.UI.WinForms.InfragisticsControls;
using Infragistics.Win.UltraWinGrid;
using Xunit;

namespace FensaFen.UI.WinForms.ThirdParty.Tests {
  public class DesignTests {
    // The IDE the designers talk to: its project is this assembly.
    public DesignTests() { VisualStudio.StandIn.Ide.Current = new VisualStudio.StandIn.Ide(typeof(DesignTests).Assembly); }

    [Fact]
    public void ConfigureDatabindingsOnXtraGridBindingManagerCreatesTheColumns() {
      using (var surface = new DesignSurface(typeof(Form)))
      using (DialogDriver.Start()) {
        var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
        var form = (Form)host.RootComponent;
        var grid = (GridControl)host.CreateComponent(typeof(GridControl), "employeeGrid");
        form.Controls.Add(grid);
        var manager = (XtraGridBindingManager)host.CreateComponent(typeof(XtraGridBindingManager), "employeeGridManager");
        manager.BoundType = typeof(Employee);
        manager.Descriptors.Add("Name", "FirstName");
        manager.Descriptors.Add("Age", "Age");
        // The column view is set after the descriptors, and the verb then builds the columns.
        manager.ColumnView = (GridView)grid.MainView;

        // This blocks until the driver closes the configuration dialog with OK.
        Invoke(host.GetDesigner(manager), "Configure Databindings");

        var columns = manager.ColumnView.Columns;
        Assert.Equal(2, columns.Count);
        Assert.Equal("FirstName", columns[0].FieldName);
        Assert.Equal("Age", columns[1].Caption);
        // The columns are created as components of the designer's own container.
        Assert.Same(host.Container, columns[0].Site.Container);
        Assert.Equal(2, manager.Descriptors.Count);
        // The descriptor keeps the title it was given, which is "Name", while the column's field
        // stays "FirstName".
        Assert.Equal("Name", manager.Descriptors[0].ColumnTitle);
        AssertSerializable(manager.Descriptors[0]);
      }
    }

    [Fact]
    public void ConfigureDatabindingsOnUltraGridBindingManagerLaysOutTheBand() {
      using (var surface = new DesignSurface(typeof(Form)))
      using (DialogDriver.Start()) {
        var host = (IDesignerHost)surface.GetService(typeof(IDesignerHost));
        var form = (Form)host.RootComponent;
        var grid = (UltraGrid)host.CreateComponent(typeof(UltraGrid), "employeeGrid");
        form.Controls.Add(grid);
        var manager = (UltraGridBindingManager)host.CreateComponent(typeof(UltraGridBindingManager), "employeeGridManager");
        manager.BoundType = typeof(Employee);
        manager.Descriptors.Add("Name", "FirstName");
        manager.Descriptors.Add("Age", "Age");
        manager.UltraGrid = grid;

        Invoke(host.GetDesigner(manager), "Configure Databindings");

        var columns = grid.DisplayLayout.Bands[0].Columns;
        Assert.Equal("Name", columns["FirstName"].Header.Caption);
        // VisiblePosition follows descriptor order, so Age, the second descriptor, is at 1.
        Assert.Equal(1, columns["Age"].Header.VisiblePosition);
        Assert.Same(grid, manager.UltraGrid);
        Assert.Equal(2, manager.Descriptors.Count);
        AssertSerializable(manager.Descriptors[1]);
      }
    }

    private static void Invoke(IDesigner pDesigner, string pVerb) {
      // The first verb whose text matches is invoked. If none matches, the method throws.
      foreach (DesignerVerb verb in pDesigner.Verbs)
        if (verb.Text == pVerb) { verb.Invoke(); return; }
      throw new InvalidOperationException("No verb " + pVerb);
    }

    // The designer writes a descriptor as a constructor call taken from its type converter.
    private static void AssertSerializable(object pDescriptor) {
      var converter = TypeDescriptor.GetConverter(pDescriptor);
      Assert.True(converter.CanConvertTo(typeof(InstanceDescriptor)));
      var instance = (InstanceDescriptor)converter.ConvertTo(pDescriptor, typeof(InstanceDescriptor));
      // Invoking the constructor call must build an object of the same type.
      Assert.Equal(pDescriptor.GetType(), instance.Invoke().GetType());
    }
  }

  /// <summary>
  /// Plays the user at the modal dialogs a verb opens: a configuration form is closed with OK,
  /// any other dialog (the designers' notices) is dismissed.
  /// </summary>
  class DialogDriver : IDisposable {
    /// <summary>
    /// A Windows Forms Timer ticks on the UI thread, and it keeps ticking inside a modal dialog's
    /// message loop.
    /// </summary>
    private readonly Timer mTimer = new Timer { Interval = 200 };

    public static DialogDriver Start() {
      var driver = new DialogDriver();
      driver.mTimer.Tick += driver.Tick;
      driver.mTimer.Start();
      return driver;
    }

    private void Tick(object pSender, EventArgs pArgs) {
      Form dialog = null;
      // The last visible modal form in OpenForms is taken as the dialog to answer.
      foreach (Form form in Application.OpenForms)
        if (form.Modal && form.Visible) dialog = form;
      if (dialog == null) return;
      // Only the configuration form gets OK. Notices are closed without a result.
      if (dialog is BindingManagerConfigurationForm)
        dialog.DialogResult = DialogResult.OK;
      else
        dialog.Close();
    }

    public void Dispose() {
      // The timer is stopped before it is disposed, so no tick fires after the test ends.
      mTimer.Stop();
      mTimer.Dispose();
    }
  }
}
