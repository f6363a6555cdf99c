/*
 * Lets the property grid edit EnumClass-based values of type T: strings are parsed into instances,
 * instances are shown by their Name, and every instance of T is offered as a standard value, which
 * gives the grid a dropdown. Conversions involving types other than string defer to the base
 * TypeConverter.
 */
using System;
using System.ComponentModel;
using FensaFen.Core;
using System.ComponentModel.Composition;

namespace FensaFen.VisualStudio.OM.Designer {
  public class EnumClassTypeConverter<T>
    : TypeConverter where T : EnumClass {

    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
      if (sourceType == typeof(string)) {
        return true;
      }
      return base.CanConvertFrom(context, sourceType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture, object value) {
      if (value is string) {
        return EnumClass.Parse<T>(value as string);
      }
      return base.ConvertFrom(context, culture, value);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
      if (destinationType == typeof(string)) {
        return true;
      }
      return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
        object value, Type destinationType) {
      if (destinationType == typeof(string)) {
        // The cast assumes value is an EnumClass; the grid shows this Name, and ConvertFrom turns
        // the chosen text back through EnumClass.Parse<T>.
        return ((EnumClass)value).Name;
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }

    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
      return true;
    }

    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
      // GetStandardValuesExclusive is not overridden, so the base TypeConverter reports this list
      // as non-exclusive.
      var sv = new StandardValuesCollection(EnumClass.GetInstances<T>());
      return sv;
    }
  }
} 
