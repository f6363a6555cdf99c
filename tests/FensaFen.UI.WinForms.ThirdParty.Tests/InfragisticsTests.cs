using System;
using System.ComponentModel;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using FensaFen.UI.WinForms.InfragisticsControls;
using Xunit;

namespace FensaFen.UI.WinForms.ThirdParty.Tests {
  public class InfragisticsTests {

    [Fact]
    public void UltraGridBindingManagerBuildsTheLayoutAndRefusesBadCellUpdates() {
      // The texts and the range error depend on culture, so it is fixed to invariant.
      Culture.Invariant();
      var employees = Employee.Two();
      using (var form = new Form()) {
        var grid = new UltraGrid { Dock = DockStyle.Fill };
        form.Controls.Add(grid);
        var source = new BindingSource();
        var manager = new UltraGridBindingManager(typeof(Employee));
        ((ISupportInitialize)manager).BeginInit();
        manager.BindingSource = source;
        // The grid and the source are both set inside the init pair, and the data source is
        // assigned after EndInit.
        manager.UltraGrid = grid;
        manager.Descriptors.Add("Name", "FirstName", new TextConverter(5));
        manager.Descriptors.Add("Age", "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120));
        manager.Descriptors.Add("Active", "Active");
        manager.Descriptors.Add("Dept", "DeptId", new ListConverter(Employee.Departments(), Editability.Optional, true, "Name", "Id"));
        manager.Descriptors.Add("Hired", "HireDate", DataConverter.ReadOnlyDate);
        ((ISupportInitialize)manager).EndInit();
        source.DataSource = employees;
        // This manager has no grid or source of its own; it describes the band that
        // AddRelationBand hangs under the Reports property.
        var reports = new UltraGridBindingManager(typeof(Employee));
        reports.Descriptors.Add("Report", "FirstName");
        manager.AddRelationBand(reports, "Reports", "Reports");
        form.Show();

        var band = grid.DisplayLayout.Bands[0];
        Assert.Same(band, manager.AssociatedBand);
        Assert.Equal("Name", band.Columns["FirstName"].Header.Caption);
        // Reports is a list property, so it appears as a hidden column in the parent band and as a
        // child band.
        Assert.True(band.Columns["Reports"].Hidden);
        Assert.False(band.Columns["HireDate"].Hidden);
        Assert.IsType<UltraTextEditor>(band.Columns["FirstName"].EditorControl);
        Assert.Equal(5, band.Columns["FirstName"].MaxLength);
        Assert.IsType<UltraCheckEditor>(band.Columns["Active"].EditorControl);
        Assert.IsType<UltraComboEditor>(band.Columns["DeptId"].EditorControl);
        // Two departments give two value list items.
        Assert.Equal(2, ((ValueList)band.Columns["DeptId"].ValueList).ValueListItems.Count);
        Assert.Equal(Activation.ActivateOnly, band.Columns["HireDate"].CellActivation);
        // Age gets an UltraDataFilter, which carries the range converter into the cell editor.
        Assert.IsType<UltraDataFilter>(band.Columns["Age"].Editor.DataFilter);
        Assert.Equal("Ann", grid.Rows[0].Cells["FirstName"].Text);
        Assert.Equal("Accounts", grid.Rows[1].Cells["DeptId"].Text);

        // the child band shows the relation under its caption
        var child = reports.AssociatedBand;
        Assert.Same(band, child.ParentBand);
        Assert.Equal("Reports", child.Header.Caption);
        Assert.False(child.Hidden);
        // The child of the root band is at level 2.
        Assert.Equal(2, reports.BandLevel);
        Assert.Equal("Report", child.Columns["FirstName"].Header.Caption);

        // a cell update passes the converter, a bad one is cancelled
        grid.Rows[1].Cells["Age"].Value = "41";
        Assert.Equal(41, employees[1].Age);
        // 200 is outside 0..120, so the update is cancelled and Ann keeps 30.
        grid.Rows[0].Cells["Age"].Value = "200";
        Assert.Equal(30, employees[0].Age);
      }
    }

    [Fact]
    public void EditorBindersBindUltraEditorsOnceRegistered() {
      Culture.Invariant();
      // The Infragistics editors get binders only once their assembly is added to the map with
      // ControlDataBinder as the base type.
      ControlBinderMap.Instance.UpdateMap(typeof(UltraTextEditorDataBinder).Assembly, typeof(ControlDataBinder));
      var employees = Employee.Two();
      using (var form = new Form()) {
        var name = new UltraTextEditor(); var age = new UltraNumericEditor(); var active = new UltraCheckEditor();
        form.Controls.AddRange(new Control[] { name, age, active });
        var source = new BindingSource();
        var manager = new ControlBindingManager(typeof(Employee));
        ((ISupportInitialize)manager).BeginInit();
        manager.BindingSource = source;
        manager.Descriptors.Add(name, "FirstName", new TextConverter(5));
        manager.Descriptors.Add(age, "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120));
        manager.Descriptors.Add(active, "Active", new ThreeStateBooleanConverter { ThreeState = true });
        ((ISupportInitialize)manager).EndInit();
        source.DataSource = employees;
        form.Show();

        Assert.IsType<UltraNumericEditorDataBinder>(ControlBinderMap.Instance.GetDataBinder(typeof(UltraNumericEditor)));
        Assert.Equal(5, name.MaxLength);
        // The Optional editability makes the numeric editor nullable.
        Assert.True(age.Nullable);
        Assert.Equal("Ann", name.Text);
        Assert.Equal("30", age.Text);
        Assert.Equal(CheckState.Checked, active.CheckState);

        source.Position = 1;
        // ThreeState is checked on the second row, where the null Active shows as Indeterminate.
        Assert.True(active.ThreeState);
        Assert.Equal(CheckState.Indeterminate, active.CheckState);

        age.Text = "41";
        form.ValidateChildren();
        Assert.Equal(41, employees[1].Age);
        age.Text = "200";
        form.ValidateChildren();
        Assert.Equal(41, employees[1].Age);
        // UltraNumericEditor is bound on Value; only the presence of an error is checked here, not
        // its text.
        Assert.NotEqual("", ((FensaFenBinding)age.DataBindings["Value"]).ErrorProvider.GetError(age));
      }
    }
  }
}
