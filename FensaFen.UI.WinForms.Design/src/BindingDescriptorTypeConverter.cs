/*
 * Turns BindingDescriptor values into InstanceDescriptor objects so designer code serialization
 * can recreate them with a constructor call. Subclasses name the descriptor type and supply
 * constructor parameter types and argument values, with or without the data converter, and
 * IncludeConverter picks which form. If that constructor does not exist, or the value or target
 * type does not match, conversion falls to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Globalization;
using System.Reflection;
using FensaFen.UI;
using FensaFen.Util;
using ReflectionFns = FensaFen.Util.ReflectionFns;

namespace FensaFen.UI.WinForms.Design
{
  public abstract class BindingDescriptorTypeConverter : TypeConverter
  {
    protected abstract Type BindingDescriptorType { get; }
    protected abstract Type[] GetConstructorParameterTypes(bool pIncludeConverter);
    protected abstract Object[] GetConstructorParameterValues(BindingDescriptor pDescriptor, bool pIncludeConverter);

    public override Boolean CanConvertTo(ITypeDescriptorContext pContext, Type pDestinationType)
    {
      if (pDestinationType == typeof (InstanceDescriptor)) return true;
      return base.CanConvertTo(pContext, pDestinationType);
    }

    public override Object ConvertTo(ITypeDescriptorContext pContext, CultureInfo pCulture, Object pValue, Type pDestinationType)
    {
      if ((pDestinationType == typeof (InstanceDescriptor)) && (pValue is BindingDescriptor))
      {
        var lDesc = (BindingDescriptor) pValue;
        Boolean lIncludeConverter                    = IncludeConverter(lDesc);
        Type[]   lParameterTypes  = GetConstructorParameterTypes(lIncludeConverter);
        Object[] lParameterValues = GetConstructorParameterValues(lDesc, lIncludeConverter);
        ConstructorInfo lConstructorInfo = BindingDescriptorType.GetConstructor(lParameterTypes);
        if (lConstructorInfo != null) 
        {
          // The true argument marks the constructor call as describing the whole instance.
          return new InstanceDescriptor(lConstructorInfo, lParameterValues, true);
        }
      }
      return base.ConvertTo(pContext, pCulture, pValue, pDestinationType);
    }

    /// <summary>
    /// Any converter other than DefaultConverter is always included. A DefaultConverter is included
    /// only when its Editability differs from a fresh DefaultConverter initialized from the view
    /// descriptor's property root and path.
    /// </summary>
    private static Boolean IncludeConverter(BindingDescriptor pDescriptor)
    {
      IDataConverter    lConverter  = pDescriptor.DataConverter;
      ViewDescriptor    lViewDesc   = pDescriptor.ViewDescriptor;

      // Never include BD properties if the BindingDescriptor lacks an actual converter instance
      if (lConverter == null) return false;

      // Always serialize BD Converter if it's not the default based on the V/E info present.
      // Saving a default converter just adds another level of indirection in the config for no apparent reason.
      if (lConverter is DefaultConverter)
      {
        IDataConverter lDefaultConverter = new DefaultConverter();
        lDefaultConverter.InitializeFrom((Type)lViewDesc.PropertyRoot, lViewDesc.PropertyPath);
        return (lConverter.Editability != lDefaultConverter.Editability);
      }

      return true;
    }
  }
}
