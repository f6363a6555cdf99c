using System;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using Xunit;

namespace FensaFen.UI.WinForms.Design.Tests {
  public class AutopopulateControlsTests {

    [Fact]
    public void CreatesLabelledControlsOfTheRightBinderNamedByConvention() {
      using (var host = new Host()) {
        var manager = (ControlBindingManager)host.DesignerHost.CreateComponent(typeof(ControlBindingManager), "employeeBindingManager");
        manager.BoundType = typeof(Employee);

        host.InvokeVerb(manager, "Autopopulate Controls", dialog => {
          var autopop = Host.Find<AutopopControl>(dialog);
          Host.DragProperty(dialog, autopop, "FirstName");
          Host.DragProperty(dialog, autopop, "Active");
          Host.Ok(dialog);
        });

        // The expected names follow "{0}{1}" in lower camel case, e.g. "Active" with CheckBox
        // gives "activeCheckBox". The label text is the property name split at its capitals.
        Assert.IsType<TextBox>(host.Form.Controls["firstNameTextBox"]);
        Assert.Equal("First Name", host.Form.Controls["firstNameLabel"].Text);
        Assert.IsType<CheckBox>(host.Form.Controls["activeCheckBox"]);
        // Descriptors keep the drag order, so index 0 is the FirstName one.
        Assert.Equal(2, manager.Descriptors.Count);
        Assert.Same(host.Form.Controls["firstNameTextBox"], ((ControlBindingDescriptor)manager.Descriptors[0]).Control);
      }
    }
  }
}
