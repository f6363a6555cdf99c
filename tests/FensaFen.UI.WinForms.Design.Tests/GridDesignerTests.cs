using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms.DotnetControls;
using Xunit;

namespace FensaFen.UI.WinForms.Design.Tests {
  public class GridDesignerTests {

    [Fact]
    public void ConfigureDatabindingsCreatesTheColumnDescriptors() {
      using (var host = new Host()) {
        var grid = host.Add<DataGridView>("employeeGrid");
        var manager = (DataGridViewBindingManager)host.DesignerHost.CreateComponent(typeof(DataGridViewBindingManager), "employeeGridManager");
        manager.BoundType = typeof(Employee);
        manager.DataGridView = grid;

        host.InvokeVerb(manager, "Configure Databindings", dialog => {
          var columns = Host.Find<GridBindingControl>(dialog);
          Host.DragProperty(dialog, columns, "FirstName");
          Host.DragProperty(dialog, columns, "HireDate");
          Host.Ok(dialog);
        });

        // There is one descriptor per dragged property, in drag order, so index 1 is HireDate.
        Assert.Equal(2, manager.Descriptors.Count);
        var descriptor = (DataGridViewBindingDescriptor)manager.Descriptors[1];
        // The column title is the property name split at its capitals.
        Assert.Equal("Hire Date", descriptor.ColumnTitle);
        Assert.Equal("HireDate", descriptor.ViewDescriptor.PropertyPath);
        // The verb also builds the grid's columns in descriptor order, with the title as each
        // column's header.
        Assert.Equal(new[] { "FirstName", "HireDate" }, new[] { grid.Columns[0].DataPropertyName, grid.Columns[1].DataPropertyName });
        Assert.Equal("First Name", grid.Columns[0].HeaderText);

        var code = (InstanceDescriptor)TypeDescriptor.GetConverter(descriptor).ConvertTo(descriptor, typeof(InstanceDescriptor));
        // Grid descriptors are written as (title, bound type, path, control type). No control
        // instance is part of the call.
        Assert.Equal(new object[] { "Hire Date", typeof(Employee), "HireDate", descriptor.ControlType }, code.Arguments);
      }
    }
  }
}
