using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using FensaFen.UI.WinForms.DevExpressControls;
using FensaFen.UI.WinForms.InfragisticsControls;
using Infragistics.Win.UltraWinGrid;
using Xunit;

namespace FensaFen.UI.WinForms.ThirdParty.Tests {
  public class EditabilityTests {

    [Fact]
    public void EditabilityDecidesHowGridColumnsEdit() {
      var employees = Employee.Two();

      // UltraGrid: read-only cells activate only, disabled ones not at all; required ones take no null
      var ultraGrid = new UltraGrid();
      var ultra = new UltraGridBindingManager(ultraGrid, typeof(Employee));
      ultra.Descriptors.Add("Name", "FirstName", DataConverter.RequiredString);
      ultra.Descriptors.Add("Age", "Age", DataConverter.ReadOnlyInteger);
      ultra.Descriptors.Add("Hired", "HireDate", DataConverter.DisabledDate);
      ultra.Descriptors.Add("Active", "Active", DataConverter.OptionalBoolean);
      ultra.BindingSource.DataSource = employees;
      var columns = ultra.AssociatedBand.Columns;
      Assert.Equal(Activation.AllowEdit, columns["FirstName"].CellActivation);
      Assert.Equal(Nullable.Disallow, columns["FirstName"].Nullable);
      Assert.Equal(Activation.ActivateOnly, columns["Age"].CellActivation);
      Assert.Equal(Activation.Disabled, columns["HireDate"].CellActivation);
      Assert.Equal(Nullable.Nothing, columns["Active"].Nullable);

      // XtraGrid: disabled columns take no focus, read-only editors no edits, optional lookups a clear button
      var view = (GridView)new GridControl().MainView;
      var xtra = new XtraGridBindingManager(view, (object)employees);
      xtra.Descriptors.Add("Name", "FirstName", DataConverter.DisabledString);
      xtra.Descriptors.Add("Age", "Age", DataConverter.ReadOnlyInteger);
      xtra.Descriptors.Add("Dept", "DeptId", new ListConverter(Employee.Departments(), Editability.Optional, true, "Name", "Id"));
      Assert.False(view.Columns[0].OptionsColumn.AllowFocus);
      Assert.False(view.Columns[0].ColumnEdit.Enabled);
      Assert.True(view.Columns[1].ColumnEdit.ReadOnly);
      Assert.True(view.Columns[1].OptionsColumn.AllowFocus);
      var lookUp = (RepositoryItemLookUpEdit)view.Columns[2].ColumnEdit;
      Assert.Equal(ButtonPredefines.Delete, lookUp.Buttons[0].Kind);
    }

    [Fact]
    public void GridLookUpColumnGetsAClearButtonOnlyWhenOptional() {
      var binder = new GridLookUpEditColumnBinder();
      var optional = new RepositoryItemGridLookUpEdit();
      binder.SetEditorProperties(optional, new ListConverter(Employee.Departments(), Editability.Optional, true, "Name", "Id"));
      Assert.Equal(ButtonPredefines.Delete, optional.Buttons[0].Kind);
      Assert.Equal(1, optional.ActionButtonIndex);
      var readOnly = new RepositoryItemGridLookUpEdit();
      binder.SetEditorProperties(readOnly, new ListConverter(Employee.Departments(), Editability.ReadOnly, true, "Name", "Id"));
      Assert.DoesNotContain(readOnly.Buttons.Cast<EditorButton>(), b => b.Kind == ButtonPredefines.Delete);
    }
  }
}
