using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using IB = FensaFen.EntityModel.Edm.Metadata;
using IBCore = FensaFen.Core;
namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// Base class for EnumClass based type converters.
  /// </summary>
  /// <typeparam name="T">The EnumClass based type.</typeparam>
  public class EnumClassTypeConverter<T> : TypeConverter where T : IBCore.EnumClass {
    /// <summary>
    /// Checks conversion is supported.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <param name="sourceType">The source type.</param>
    /// <returns>True is string conversion is performed.</returns>
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
      // Only strings are handled here; every other source type falls back to the base converter.
      if (sourceType == typeof(string))
        return true;
      return base.CanConvertFrom(context, sourceType);
    }
    /// <summary>
    /// Converts from string value to EnumClass instance.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <param name="culture">The culture info.</param>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value.</returns>
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
      // Text typed in the grid is turned back into the matching instance through EnumClass.Parse.
      if (value is string)
        return IBCore.EnumClass.Parse<T>(value as String);
      return base.ConvertFrom(context, culture, value);
    }
    /// <summary>
    /// Checks conversion is supported.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <param name="destinationType">The destination type.</param>
    /// <returns>True is string conversion is performed.</returns>
    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
      if (destinationType == typeof(string))
        return true;
      return base.CanConvertTo(context, destinationType);
    }
    /// <summary>
    /// Converts from EnumClass instance to string value.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <param name="culture">The culture info.</param>
    /// <param name="value">The value to convert.</param>
    /// <param name="destinationType">The destination type.</param>
    /// <returns>The converted value.</returns>
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
      // The cast requires value to be a T; the grid shows the instance's Name.
      if (destinationType == typeof(string))
        return ((T)value).Name;
      return base.ConvertTo(context, culture, value, destinationType);
    }
    /// <summary>
    /// Checks standard values are supported.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <returns>True.</returns>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
      // Always true, so the grid offers a drop-down of instances.
      return true;
    }
    /// <summary>
    /// Gets the standard values available to the converter.
    /// </summary>
    /// <param name="context">Standard information.</param>
    /// <returns>The standard values for the EnumClass instances.</returns>
    public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
      // The drop-down lists every instance EnumClass.GetInstances returns for T. The values are
      // not marked exclusive, so free text can still be typed, and it goes through ConvertFrom.
      var collection = new TypeConverter.StandardValuesCollection(IBCore.EnumClass.GetInstances<T>());
      return collection;
    }
  }
  /// <summary>
  /// Converter to convert TriStateBoolean values to and from strings.
  /// </summary>
  public class TriStateBooleanConverter : EnumClassTypeConverter<IB.TriStateBoolean> {
  }
}
