using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Xunit;

namespace FensaFen.UI.WinForms.Design.Tests {
  public class PropertyGridEditorTests {

    /// <summary>What a property grid hands a type editor: the edited instance and the editor service.</summary>
    private class PropertyGridContext : ITypeDescriptorContext, IWindowsFormsEditorService {
      public PropertyGridContext(object pInstance) { Instance = pInstance; }
      public object Instance { get; private set; }
      public IContainer Container { get { return null; } }
      public PropertyDescriptor PropertyDescriptor { get { return null; } }
      public bool OnComponentChanging() { return true; }
      public void OnComponentChanged() { }
      /// <summary>
      /// Only the editor service is offered, and every other service request gets null. The editor
      /// must get by with this one.
      /// </summary>
      public object GetService(Type pType) { return pType == typeof(IWindowsFormsEditorService) ? this : null; }
      /// <summary>
      /// The call blocks until the dialog is closed, so the picked value is known only once
      /// EditValue returns.
      /// </summary>
      public DialogResult ShowDialog(Form pDialog) { return pDialog.ShowDialog(); }
      public void DropDownControl(Control pControl) { }
      public void CloseDropDown() { }
    }

    [Fact]
    public void BoundTypeIsPickedFromTheProjectsReferencesAndConverted() {
      using (var host = new Host()) {
        var manager = (ControlBindingManager)host.DesignerHost.CreateComponent(typeof(ControlBindingManager), "employeeBindingManager");
        var boundType = TypeDescriptor.GetProperties(manager)["BoundType"];
        var editor = (UITypeEditor)boundType.GetEditor(typeof(UITypeEditor));
        var context = new PropertyGridContext(manager);

        object picked = null;
        string[] assemblies = null;
        Host.Drive(() => picked = editor.EditValue(context, context, null), dialog => {
          // the test project's name starts with "FensaFen.", which the list hides unless all are shown
          Host.FindAll<CheckBox>(dialog).Find(c => c.Text == "Show all referenced assemblies").Checked = true;
          var lists = Host.FindAll<ListBox>(dialog);
          // The first list box holds the assemblies and the second holds the types of the selected
          // one. The test relies on that order.
          ListBox assemblyList = lists[0], typeList = lists[1];
          assemblies = new string[assemblyList.Items.Count];
          for (int i = 0; i < assemblies.Length; i++) assemblies[i] = assemblyList.GetItemText(assemblyList.Items[i]);
          // The list shows simple assembly names, so IndexOf matches GetName().Name rather than
          // the full name. The assembly must be selected before the type list can offer Employee.
          assemblyList.SelectedIndex = Array.IndexOf(assemblies, typeof(Employee).Assembly.GetName().Name);
          typeList.SelectedItem = typeof(Employee);
          Host.Ok(dialog);
        });

        Assert.Contains("xunit.core", assemblies);
        Assert.Same(typeof(Employee), picked);
        string text = boundType.Converter.ConvertToString(picked);
        // The converter writes the type name with the simple assembly name only, with no version
        // or key. Reading that text back gives the same Type.
        Assert.Equal("FensaFen.UI.WinForms.Design.Tests.Employee, FensaFen.UI.WinForms.Design.Tests", text);
        Assert.Same(typeof(Employee), boundType.Converter.ConvertFromString(text));
      }
    }
  }
}
