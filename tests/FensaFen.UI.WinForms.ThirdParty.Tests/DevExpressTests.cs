using System;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using FensaFen.UI.WinForms.DevExpressControls;
using Xunit;

namespace FensaFen.UI.WinForms.ThirdParty.Tests {
  public class DevExpressTests {

    [Fact]
    public void ControlBindingManagerBindsDevExpressEditorsAndRefusesBadInput() {
      // The expected texts ("2010-05-01", "30") and the converter's error message depend on
      // culture, so both cultures are fixed first.
      Culture.Invariant();
      var employees = Employee.Two();
      using (var form = new Form()) {
        var name = new TextEdit(); var active = new CheckEdit(); var hired = new DateEdit();
        var age = new SpinEdit(); var dept = new LookUpEdit();
        form.Controls.AddRange(new Control[] { name, active, hired, age, dept });
        var source = new BindingSource();
        var manager = new ControlBindingManager(typeof(Employee));
        ((ISupportInitialize)manager).BeginInit();
        // Descriptors are added inside the BeginInit/EndInit pair and the data source is set only
        // after EndInit.
        manager.BindingSource = source;
        manager.Descriptors.Add(name, "FirstName", new TextConverter(5));
        manager.Descriptors.Add(active, "Active", new ThreeStateBooleanConverter { ThreeState = true });
        manager.Descriptors.Add(hired, "HireDate", new DateConverter(Editability.Required, "yyyy-MM-dd"));
        // The converter is kept in a variable so the test can ask it for its own message for "200"
        // instead of copying the text.
        var ageConverter = new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120);
        manager.Descriptors.Add(age, "Age", ageConverter);
        manager.Descriptors.Add(dept, "DeptId", new ListConverter(Employee.Departments(), Editability.Optional, true, "Name", "Id"));
        ((ISupportInitialize)manager).EndInit();
        source.DataSource = employees;
        form.Show();

        // the DevExpress suite's binders were chosen by control type
        Assert.IsType<TextEditDataBinder>(ControlBinderMap.Instance.GetDataBinder(typeof(TextEdit)));
        // Converter settings reach the editors: TextConverter(5) gives MaxLength 5, the 0..120
        // range gives MaxValue 120, and ThreeState gives AllowGrayed.
        Assert.Equal(5, name.Properties.MaxLength);
        Assert.Equal(120m, age.Properties.MaxValue);
        Assert.True(active.Properties.AllowGrayed);
        Assert.Equal("Ann", name.Text);
        Assert.Equal(CheckState.Checked, active.CheckState);
        Assert.Equal("2010-05-01", hired.Text);
        Assert.Equal("30", age.Text);
        // DeptId 2 shows as "Sales" through the list's display member "Name" and value member
        // "Id".
        Assert.Equal("Sales", dept.Text);

        source.Position = 1;
        Assert.Equal("Bob", name.Text);
        // Bob's Active is null, which the three-state converter shows as Indeterminate.
        Assert.Equal(CheckState.Indeterminate, active.CheckState);
        Assert.Equal("Accounts", dept.Text);

        // good edits reach the object
        name.Text = "Bea";
        age.Text = "41";
        dept.EditValue = 2;
        // The asserts below come after ValidateChildren, which is where the edits are checked
        // against the bound row.
        form.ValidateChildren();
        Assert.Equal("Bea", employees[1].FirstName);
        Assert.Equal(41, employees[1].Age);
        Assert.Equal(2, employees[1].DeptId);

        // a bad one is refused with the converter's error
        age.Text = "200";
        // 200 is above the range maximum of 120, so Age keeps the 41 written above.
        form.ValidateChildren();
        Assert.Equal(41, employees[1].Age);
        string expected = null;
        try { ageConverter.Parse(typeof(int), "200"); } catch (Exception ex) { expected = ex.Message; }
        Assert.NotNull(expected);
        // DevExpress editors are bound on EditValue, and the error sits on that binding's
        // ErrorProvider.
        var binding = (FensaFenBinding)age.DataBindings["EditValue"];
        Assert.Equal(expected, binding.ErrorProvider.GetError(age));
      }
    }

    [Fact]
    public void XtraGridBindingManagerBuildsColumnsAndRefusesBadEdits() {
      Culture.Invariant();
      var employees = Employee.Two();
      using (var form = new Form()) {
        var grid = new GridControl { Dock = DockStyle.Fill };
        form.Controls.Add(grid);
        var view = (GridView)grid.MainView;
        var manager = new XtraGridBindingManager(view, (object)employees);
        var ageConverter = new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120);
        manager.Descriptors.Add("Name", "FirstName", new TextConverter(5));
        manager.Descriptors.Add("Age", "Age", ageConverter);
        manager.Descriptors.Add("Active", "Active");
        manager.Descriptors.Add("Dept", "DeptId", new ListConverter(Employee.Departments(), Editability.Optional, true, "Name", "Id"));
        manager.Descriptors.Add("Hired", "HireDate", DataConverter.ReadOnlyDate);
        form.Show();

        Assert.Equal(5, view.Columns.Count);
        Assert.Equal("Name", view.Columns[0].Caption);
        Assert.Equal("FirstName", view.Columns[0].FieldName);
        Assert.IsType<RepositoryItemTextEdit>(view.Columns[0].ColumnEdit);
        Assert.IsType<RepositoryItemCheckEdit>(view.Columns[2].ColumnEdit);
        var lookUp = Assert.IsType<RepositoryItemLookUpEdit>(view.Columns[3].ColumnEdit);
        Assert.Equal("Name", lookUp.DisplayMember);
        Assert.True(view.Columns[4].ColumnEdit.ReadOnly);
        Assert.Equal("Ann", view.GetRowCellDisplayText(0, view.Columns[0]));
        Assert.Equal("Accounts", view.GetRowCellDisplayText(1, view.Columns[3]));

        view.FocusedRowHandle = 1;
        view.FocusedColumn = view.Columns[1];
        view.ShowEditor();
        view.ActiveEditor.EditValue = "41";
        Assert.True(view.PostEditor());
        Assert.Equal(41, employees[1].Age);

        view.FocusedRowHandle = 0;
        view.ShowEditor();
        view.ActiveEditor.EditValue = "200";
        Assert.False(view.PostEditor());
        Assert.Equal(30, employees[0].Age);
        string expected = null;
        try { ageConverter.Parse(typeof(int), "200"); } catch (Exception ex) { expected = ex.Message; }
        Assert.Equal(expected, view.ErrorText);
      }
    }
  }
}
