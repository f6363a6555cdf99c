using System;
using System.Collections;
using System.ComponentModel;

namespace FensaFen.UI
{

  /// <summary>
  /// Converts the <see cref="ListConverter.PropertyType"/> of a <see cref="ListConverter"/> object from a string to a <see cref="Type"/>.
  /// </summary>
  internal class ListConverterPropertyTypeConverter : StringConverter
  {

    /// <summary>
    /// Overridden. Indicates whether this converter can provide a list of standard values.
    /// </summary>
    /// <param name="pContext">A <see cref="ITypeDescriptorContext"/> that provides object context.</param>
    /// <returns>
    /// Always <c>true</c>; a list of standard values is available from <see cref="GetStandardValues"/>.
    /// </returns>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext pContext) {
      return true;
    }

    /// <summary>
    /// Overridden. Indicates whether the list of standard values should be considered exclusive.
    /// </summary>
    /// <param name="pContext">A <see cref="ITypeDescriptorContext"/> that provides object context.</param>
    /// <returns>
    /// <c>true</c> if the object returned by <see cref="GetStandardValues"/> is exclusive; otherwise, <c>false</c>.
    /// </returns>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext pContext) {
      // Exclusive means the designer only accepts values from the list, so a name typed by hand
      // that is not a property of DataType (or "__Self") is rejected.
      return true;
    }

    /// <summary>
    /// Overridden. Returns a list of names of the properties on the
    /// <see cref="DataType"/> owned by the <see cref="ListConverter"/>.
    /// </summary>
    /// <param name="pContext">A <see cref="ITypeDescriptorContext"/> that provides object context.</param>
    /// <returns>
    /// A <see cref="StandardValuesCollection"/> object containing the names of the properties on the
    /// <see cref="DataType"/> owned by the <see cref="ListConverter"/>.
    /// </returns>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext pContext) {
      ListConverter lLC = pContext.Instance as ListConverter;
      // A context whose instance is not a ListConverter gets an empty list instead of an
      // exception, so the designer dropdown simply shows nothing.
      if (lLC == null) return new StandardValuesCollection(new string[0]);
      IList lStndValues = GetPropertyNames(lLC.DataType);
      // "__Self" is placed first, ahead of the sorted property names, so it always heads the list
      // the designer shows and is never mixed into the alphabetical order.
      lStndValues.Insert(0, "__Self");
      return new StandardValuesCollection(lStndValues);
    }

    /// <summary>
    /// Returns a new sorted ArrayList on every call; the caller relies on it being writable because
    /// it inserts into it afterwards. A null type yields an empty list.
    /// </summary>
    private IList GetPropertyNames(Type pType) {
      ArrayList lNames = new ArrayList();
      if (pType != null) {
        foreach (PropertyDescriptor lDescriptor in TypeDescriptor.GetProperties(pType))
          lNames.Add(lDescriptor.Name);
      }
      lNames.Sort();
      return lNames;
    }
  }
}
