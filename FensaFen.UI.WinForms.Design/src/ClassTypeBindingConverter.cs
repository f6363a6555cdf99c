/*
 * Data converter between System.Type values and their string names, with both directions delegated
 * to a ClassTypeTypeConverter created per instance. Parsing first runs the base required-field
 * check and then resolves the string to a type. Formatting turns a type back into its short
 * "FullName, AssemblyName" form.
 */
using System;

using FensaFen.UI;

namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Summary description for ClassTypeBindingConverter.
  /// </summary>
  public class ClassTypeBindingConverter : DataConverter {
    private ClassTypeTypeConverter mConverter;

    public ClassTypeBindingConverter()
      : this (Editability.Optional) {
    }

    /// <summary>
    /// The base class is given typeof(Type) as the value type this converter handles.
    /// </summary>
    public ClassTypeBindingConverter(Editability pEditability)
      : base (typeof(Type), pEditability) {
      mConverter = new ClassTypeTypeConverter();
    }

    #region IDataConverter Members

    public override bool CanParse {
      get { 
        return true;
      }
    }

    protected override object ParseCore(Type pDesiredType, object pValue) {
      base.ValidateRequiredField(pValue);
      // Context and culture are passed as null; the string path of
      // ClassTypeTypeConverter.ConvertFrom uses neither.
      return mConverter.ConvertFrom(null, null, pValue);
    }

    public override bool CanFormat {
      get { 
        return true;
      }
    }
    protected override object FormatCore(Type pDesiredType, object pValue) {
      // For a string target this yields the short qualified name, the string itself, or empty text
      // for null.
      return mConverter.ConvertTo(null, null, pValue, pDesiredType);
    }

    #endregion
  }
}
