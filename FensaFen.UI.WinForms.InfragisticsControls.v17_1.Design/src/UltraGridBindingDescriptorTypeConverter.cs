/*
 * Tells the base binding-descriptor converter which descriptor type it handles and how to rebuild
 * an UltraGrid descriptor from constructor arguments, in a four-argument form without a data
 * converter or a five-argument form with one.
 */
using System;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms;
using FensaFen.UI;
namespace FensaFen.UI.WinForms.InfragisticsControls.Design {
  public class UltraGridBindingDescriptorTypeConverter : BindingDescriptorTypeConverter {
    protected override Type BindingDescriptorType {
      get { return typeof(UltraGridBindingDescriptor); }
    }
    protected override Type[] GetConstructorParameterTypes(bool pIncludeConverter) {
      if (pIncludeConverter) {
        // The types must line up position by position with the values from
        // GetConstructorParameterValues, and the converter sits fourth, between the path and the
        // control type.
        return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(IDataConverter), typeof(Type) };
      } else {
        return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(Type) };
      }
    }
    protected override object[] GetConstructorParameterValues(BindingDescriptor pDescriptor, bool pIncludeConverter) {
      // The cast throws InvalidCastException if any other descriptor type is passed in.
      UltraGridBindingDescriptor descr = (UltraGridBindingDescriptor)pDescriptor;
      if (pIncludeConverter) {
        return new object[] { descr.ColumnTitle, descr.ViewDescriptor.PropertyRoot, descr.ViewDescriptor.PropertyPath, descr.DataConverter, descr.ControlType }; ;
      } else {
        return new object[] { descr.ColumnTitle, descr.ViewDescriptor.PropertyRoot, descr.ViewDescriptor.PropertyPath, descr.ControlType };
      }
    }
  }
}
