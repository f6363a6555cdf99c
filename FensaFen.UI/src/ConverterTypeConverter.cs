/*
 * Lets a designer serializer turn any IDataConverter into an InstanceDescriptor that rebuilds it
 * through one of its public constructors. ConvertTo asks FillConstructorParameters for an ordered
 * list of candidate constructor signatures, each paired with argument values read from the
 * converter. It then uses the first signature that the converter's runtime type declares.
 * CanCreateInstanceDescriptorForType builds the same signature list from a type alone, so the two
 * must be kept in the same order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel;
using  System.Collections ;
using  System.Globalization ;
using  System.Reflection ;

namespace FensaFen.UI
{
  public class ConverterTypeConverter : TypeConverter
  {
    public override bool CanConvertTo(ITypeDescriptorContext pContext, Type pDestinationType)
    {
      // InstanceDescriptor is reported as reachable for every value; ConvertTo falls back to the
      // base conversion when no candidate constructor exists.
      if (pDestinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
        return true;

      return base.CanConvertTo(pContext, pDestinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext pContext, CultureInfo pCulture, object pValue, Type pDestinationType)
    {
      if ((pDestinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor)) && pValue is IDataConverter)
      {
        IDataConverter convert = (IDataConverter) pValue;
        IList constructorParamTypes;
        IList constructorParamValues;
        this.FillConstructorParameters(convert, out constructorParamTypes, out constructorParamValues);
        // Candidates run from most to fewest arguments. For example, a DateRangeConverter gets
        // only (Editability) and (), so its Editability constructor is chosen.
        for (int i = 0; i < constructorParamTypes.Count; i++)
        {
          ConstructorInfo constructor = convert.GetType().GetConstructor((Type[]) constructorParamTypes[i]);
          if (constructor != null)
          {
            // Passing false marks the descriptor as incomplete, so the serializer also writes
            // properties the constructor does not take, such as FormatString or MinDate.
            return new System.ComponentModel.Design.Serialization.InstanceDescriptor(constructor, (object[]) constructorParamValues[i], false);
          }
        }
      }
      return base.ConvertTo(pContext, pCulture, pValue, pDestinationType);
    }

    private void FillConstructorParameters(IDataConverter pConverter, out IList pParameterTypes, out IList pParameters)
    {
      pParameterTypes = new ArrayList();
      pParameters = new ArrayList();
      // Signatures that take the data type come first, and only for types flagged below; the
      // (Editability) and parameterless signatures are appended for every type.
      if (ConstructorRequiresDataType(pConverter.GetType()))
      {
        pParameterTypes.Add(new Type[] { typeof(System.Type), typeof(Editability) });
        pParameters.Add(new object[] { pConverter.DataType, pConverter.Editability });
        pParameterTypes.Add(new Type[] { typeof(System.Type) });
        pParameters.Add(new object[] { pConverter.DataType });
      }
      pParameterTypes.Add(new Type[] { typeof(Editability) });
      pParameters.Add(new object[] { pConverter.Editability });
      pParameterTypes.Add(new Type[0]);
      pParameters.Add(new object[0]);
    }

    /// <summary>
    /// DataConverter and ListConverter must match exactly, but NumericConverter and any type
    /// derived from it qualify.
    /// </summary>
    private static bool ConstructorRequiresDataType(Type pConverterType)
    {
      if (pConverterType == typeof(DataConverter))
      {
        return true;
      }
      if (pConverterType == typeof(ListConverter))
      {
        return true;
      }
      if (typeof(NumericConverter).IsAssignableFrom(pConverterType))
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Uses the same candidate order as FillConstructorParameters, so it agrees with ConvertTo on
    /// whether a descriptor can be built.
    /// </summary>
    public static bool CanCreateInstanceDescriptorForType(Type pConverterType)
    {
      IList list = new ArrayList();
      if (ConstructorRequiresDataType(pConverterType))
      {
        list.Add(new Type[] { typeof(Type), typeof(Editability) });
        list.Add(new Type[] { typeof(Type) });
      }
      list.Add(new Type[] { typeof(Editability) });
      list.Add(new Type[0]);
      foreach (Type[] typeArray in list)
      {
        if (pConverterType.GetConstructor(typeArray) != null)
        {
          return true;
        }
      }
      return false;
    }
}
}
