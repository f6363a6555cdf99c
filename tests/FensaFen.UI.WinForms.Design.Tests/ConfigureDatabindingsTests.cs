/*
 * Drives the Configure Databindings verb of a ControlBindingManager through the Host test
 * designer. Text boxes are added to a design form, properties are dragged into the dialog's grid
 * and matched to controls, and OK is clicked. The first test checks the listed properties, the
 * resulting descriptors and the InstanceDescriptor their type converter gives for code generation.
 * The second checks that the change service reports the Descriptors change while the old, empty
 * collection is still in place.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using Xunit;

namespace FensaFen.UI.WinForms.Design.Tests {
  public class ConfigureDatabindingsTests {

    [Fact]
    public void BindsTwoTextBoxesAndTheDescriptorsSerialise() {
      using (var host = new Host()) {
        var first = host.Add<TextBox>("firstNameTextBox");
        var last = host.Add<TextBox>("lastNameTextBox");
        // The manager is created through the designer host so it is sited and has a designer with
        // verbs.
        var manager = (ControlBindingManager)host.DesignerHost.CreateComponent(typeof(ControlBindingManager), "employeeBindingManager");
        manager.BoundType = typeof(Employee);

        string[] listed = null;
        // The lambda runs on a timer tick while the dialog is modal, so listed is read only after
        // InvokeVerb returns.
        host.InvokeVerb(manager, "Configure Databindings", dialog => {
          var nodes = Host.Find<TreeView>(dialog).Nodes;
          listed = new string[nodes.Count];
          for (int i = 0; i < nodes.Count; i++) listed[i] = nodes[i].Text;
          var existing = Host.Find<ExistingBindingsControl>(dialog);
          Host.DragProperty(dialog, existing, "FirstName");
          Host.DragProperty(dialog, existing, "LastName");
          // Each drop adds a row below the existing ones, so row 0 is FirstName and row 1 is
          // LastName.
          Host.PickInCell(existing.Grid, "Control Name", 0, "firstNameTextBox");
          Host.PickInCell(existing.Grid, "Control Name", 1, "lastNameTextBox");
          Host.Ok(dialog);
        });

        // The tree lists Employee's four properties in alphabetical order, not in declaration
        // order.
        Assert.Equal(new[] { "Active", "FirstName", "HireDate", "LastName" }, listed);
        Assert.Equal(2, manager.Descriptors.Count);
        var descriptor = (ControlBindingDescriptor)manager.Descriptors[0];
        Assert.Same(first, descriptor.Control);
        Assert.Equal("FirstName", descriptor.ViewDescriptor.PropertyPath);
        Assert.Same(last, ((ControlBindingDescriptor)manager.Descriptors[1]).Control);

        // This InstanceDescriptor is what designer serialization turns into a constructor call,
        // here with the arguments control, bound type and property path.
        var code = (InstanceDescriptor)TypeDescriptor.GetConverter(descriptor).ConvertTo(descriptor, typeof(InstanceDescriptor));
        Assert.Equal(typeof(ControlBindingDescriptor), code.MemberInfo.DeclaringType);
        Assert.Equal(new object[] { first, typeof(Employee), "FirstName" }, code.Arguments);
      }
    }

    [Fact]
    public void DescriptorsChangingIsRaisedBeforeTheDescriptorsAreReplaced() {
      using (var host = new Host()) {
        host.Add<TextBox>("firstNameTextBox");
        var manager = (ControlBindingManager)host.DesignerHost.CreateComponent(typeof(ControlBindingManager), "employeeBindingManager");
        manager.BoundType = typeof(Employee);
        var countsAtChanging = new System.Collections.Generic.List<int>();
        var changes = (IComponentChangeService)host.DesignerHost.GetService(typeof(IComponentChangeService));
        // Records the descriptor count at each Descriptors changing event. The expected single 0
        // means there was exactly one event, raised before the new descriptor replaced the empty
        // set.
        changes.ComponentChanging += (s, e) => {
          if (e.Component == manager && e.Member != null && e.Member.Name == "Descriptors") countsAtChanging.Add(manager.Descriptors.Count);
        };

        host.InvokeVerb(manager, "Configure Databindings", dialog => {
          var existing = Host.Find<ExistingBindingsControl>(dialog);
          Host.DragProperty(dialog, existing, "FirstName");
          Host.PickInCell(existing.Grid, "Control Name", 0, "firstNameTextBox");
          Host.Ok(dialog);
        });

        Assert.Equal(new[] { 0 }, countsAtChanging);
        Assert.Equal(1, manager.Descriptors.Count);
      }
    }
  }
}
