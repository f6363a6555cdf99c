using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;

namespace FensaFen.UI.WinForms.Design
{
  /// <summary>
  /// Shows a BindingDeclaration's properties in a property grid and, like the BindingDescriptor
  /// converters, turns it into a constructor call (declaring type, property path, control).
  /// </summary>
  public class BindingDeclarationTypeConverter : ExpandableObjectConverter
  {
    public override Boolean CanConvertTo(ITypeDescriptorContext pContext, Type pDestinationType)
    {
      if (pDestinationType == typeof(InstanceDescriptor)) return true;
      return base.CanConvertTo(pContext, pDestinationType);
    }

    public override Object ConvertTo(ITypeDescriptorContext pContext, CultureInfo pCulture, Object pValue, Type pDestinationType)
    {
      var lDecl = pValue as BindingDeclaration;
      if (pDestinationType == typeof(InstanceDescriptor) && lDecl != null)
      {
        var lConstructor = typeof(BindingDeclaration).GetConstructor(new[] { typeof(Type), typeof(String), typeof(Object) });
        return new InstanceDescriptor(lConstructor, new Object[] { lDecl.DeclaringType, lDecl.PropertyPath, lDecl.UIControl }, true);
      }
      return base.ConvertTo(pContext, pCulture, pValue, pDestinationType);
    }
  }
}
