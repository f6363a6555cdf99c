using System;
using System.Collections.Generic;
using System.Windows.Forms;
using FensaFen.UI.WinForms.DotnetControls;
using Xunit;

namespace FensaFen.UI.WinForms.Tests {
  public class GridBindingTests {

    [Fact]
    public void DataGridViewBindingManagerBuildsColumnsAndRefusesBadEdits() {
      Culture.Invariant();
      var employees = new List<Employee>(Employee.Two());
      using (var form = new Form()) {
        var grid = new DataGridView { Dock = DockStyle.Fill };
        form.Controls.Add(grid);
        // Columns are built as descriptors are added. No explicit refresh comes between Add and
        // the asserts.
        var manager = new DataGridViewBindingManager(grid, employees);
        manager.Descriptors.Add("Name", "FirstName", new TextConverter(5));
        manager.Descriptors.Add("Age", "Age", new NumericRangeConverter(typeof(int), Editability.Optional, null, 0, 120));
        manager.Descriptors.Add("Active", "Active");
        // ReadOnlyField makes this column read-only.
        manager.Descriptors.Add("City", "Address.City", DataConverter.ReadOnlyField);
        form.Show();

        Assert.Equal(4, grid.Columns.Count);
        Assert.Equal("Name", grid.Columns[0].HeaderText);
        Assert.IsType<DataGridViewCheckBoxColumn>(grid.Columns[2]);
        Assert.True(grid.Columns[3].ReadOnly);
        // DataGridView's indexer takes the column first, then the row.
        Assert.Equal("Ann", grid[0, 0].FormattedValue);
        Assert.Equal("Rome", grid[3, 1].FormattedValue);

        grid.CurrentCell = grid[1, 1];
        // Editing starts with the cell's text selected, so setting Text replaces the old value.
        grid.BeginEdit(true);
        grid.EditingControl.Text = "41";
        Assert.True(grid.EndEdit());
        Assert.Equal(41, employees[1].Age);

        grid.CurrentCell = grid[1, 0];
        grid.BeginEdit(true);
        grid.EditingControl.Text = "200";
        // 200 is outside 0..120, so EndEdit returns false, Age stays 30, and the row error starts
        // with the column title.
        Assert.False(grid.EndEdit());
        Assert.Equal(30, employees[0].Age);
        Assert.StartsWith("Age: ", grid.Rows[0].ErrorText);
      }
    }

    [Fact]
    public void DataGridBindingManagerBuildsColumnStyles() {
      var employees = new List<Employee>(Employee.Two());
      using (var form = new Form()) {
        var grid = new DataGrid { Dock = DockStyle.Fill };
        form.Controls.Add(grid);
        form.Show(); // Mono's DataGrid takes a data source only once its handle exists
        var manager = new DataGridBindingManager(grid, employees);
        manager.Descriptors.Add("Name", "FirstName", new TextConverter(5));
        manager.Descriptors.Add("Active", "Active", DataConverter.ReadOnlyBoolean);
        // A second column on FirstName gets the suffixed mapping name "FirstName__0".
        manager.Descriptors.Add("Name again", "FirstName", DataConverter.ReadOnlyString);

        var styles = grid.TableStyles[0].GridColumnStyles;
        Assert.Equal(3, styles.Count);
        var name = Assert.IsType<DataGridTextBoxColumn>(styles[0]);
        // The 5-character limit of the converter becomes the column's MaxLength.
        Assert.Equal(5, name.TextBox.MaxLength);
        Assert.IsType<DataGridBoolColumn>(styles[1]);
        Assert.True(styles[1].ReadOnly);
        // a second column on the same property is shown under a name of its own
        Assert.Equal("FirstName__0", styles[2].MappingName);
        Assert.Equal("Ann", styles[2].PropertyDescriptor.GetValue(employees[0]));
        // The old DataGrid indexer takes the row first, then the column, which is the opposite of
        // DataGridView.
        Assert.Equal("Ann", grid[0, 2]);
      }
    }
  }
}
