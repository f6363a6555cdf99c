/*
 * Tells the base type converter which constructor of XtraGridBindingDescriptor to use and what
 * arguments to pass, so a descriptor can be rebuilt from its title, property root and path,
 * control type and, optionally, data converter.
 */
using System;

using FensaFen.UI;
using FensaFen.UI.WinForms.Design;

namespace FensaFen.UI.WinForms.DevExpressControls.Design
{
  /// <summary>
  /// BindingDescriptorTypeConverter for the XtraGridBindingDescriptor.
  /// </summary>
  public class XtraGridBindingDescriptorTypeConverter : BindingDescriptorTypeConverter
  {

    protected override System.Type BindingDescriptorType
    {
      get { return typeof(XtraGridBindingDescriptor); }
    }

    /// <summary>
    /// The order of these types must match GetConstructorParameterValues slot for slot. With a
    /// converter there are five parameters, and IDataConverter is the fourth.
    /// </summary>
    protected override Type[] GetConstructorParameterTypes(bool pIncludeConverter)
    {
      if (pIncludeConverter)
        return new Type[] { 
          typeof(string), typeof(Type), typeof(string), typeof(IDataConverter), typeof(Type) };
      else
        return new Type [] { typeof(string), typeof(Type), typeof(string), typeof(Type) };

    }
    protected override object[] GetConstructorParameterValues(BindingDescriptor pDescriptor, bool pIncludeConverter)
    {
      // The cast is unchecked, so any other descriptor type throws InvalidCastException.
      var bindingDescriptor = (XtraGridBindingDescriptor) pDescriptor;
      if (pIncludeConverter)
        return new object[] { 
          bindingDescriptor.ColumnTitle, 
          bindingDescriptor.ViewDescriptor.PropertyRoot, 
          bindingDescriptor.ViewDescriptor.PropertyPath, 
          bindingDescriptor.DataConverter,
          bindingDescriptor.ControlType };
      else
        return new object[] { 
          bindingDescriptor.ColumnTitle, 
          bindingDescriptor.ViewDescriptor.PropertyRoot, 
          bindingDescriptor.ViewDescriptor.PropertyPath, 
          bindingDescriptor.ControlType };
    }
  }
}
