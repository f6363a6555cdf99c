/*
 * Specializes BindingDescriptorTypeConverter for ControlBindingDescriptor by supplying a
 * constructor signature and matching argument values. There are three arguments (control, property
 * root type, property path), or four when the data converter is appended. The two methods must
 * stay in step, with each value at a given position fitting the parameter type at the same
 * position.
 */
using System;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace FensaFen.UI.WinForms.Design {
  public class ControlBindingDescriptorTypeConverter : BindingDescriptorTypeConverter {
    protected override Type BindingDescriptorType {
      get {
        return typeof(ControlBindingDescriptor);
      }
    }
    /// <summary>
    /// pIncludeConverter picks between the three-parameter and four-parameter constructor
    /// signatures.
    /// </summary>
    protected override Type[] GetConstructorParameterTypes(bool pIncludeConverter) {
      if (pIncludeConverter) {
        return new Type[] { typeof(Control), typeof(Type), typeof(string), typeof(IDataConverter)};
      }
      return new Type[] { typeof(Control), typeof(Type), typeof(string)};
    }
    protected override object[] GetConstructorParameterValues(BindingDescriptor pDescriptor, bool pIncludeConverter) {
      // The cast assumes the descriptor passed in is a ControlBindingDescriptor.
      ControlBindingDescriptor bindingDesc = (ControlBindingDescriptor) pDescriptor;
      if (pIncludeConverter) {
        // PropertyRoot fills the Type slot and PropertyPath fills the string slot, matching the
        // order returned by GetConstructorParameterTypes.
        return new object[] { bindingDesc.Control, bindingDesc.ViewDescriptor.PropertyRoot, bindingDesc.ViewDescriptor.PropertyPath, bindingDesc.DataConverter};
      }
      return new object[] { bindingDesc.Control, bindingDesc.ViewDescriptor.PropertyRoot, bindingDesc.ViewDescriptor.PropertyPath};
    }
  }
}
