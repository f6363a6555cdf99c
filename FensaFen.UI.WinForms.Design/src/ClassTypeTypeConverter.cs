/*
 * TypeConverter between strings and System.Type. A non-empty string is resolved with
 * ReflectionFns.GetLatestType, and an empty string converts to null. A Type is written as its
 * assembly-qualified name cut before the second comma, which keeps the full type name and the
 * assembly name and drops version, culture and key token.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.Design {
	/// <summary>
	/// Summary description for ClassTypeTypeConverter.
	/// </summary>
	internal class ClassTypeTypeConverter : TypeConverter {

		public ClassTypeTypeConverter(){
		}

    /// <summary>
    /// Defers entirely to the base TypeConverter.
    /// </summary>
    public override bool CanConvertFrom(ITypeDescriptorContext pContext, Type pSourceType) {
      return base.CanConvertFrom (pContext, pSourceType);
    }

    public override object ConvertFrom (ITypeDescriptorContext pContext,
                                        CultureInfo pCulture,
                                        object pValue) {
      if (pValue is string) {
        // An empty string converts to null instead of going through a type lookup.
        if ((pValue == null) || (((string)pValue) == string.Empty)) {
          return null;
        }
        return ReflectionFns.GetLatestType((string) pValue, true, true);
      }

      return base.ConvertFrom (pContext, pCulture, pValue);
    }

    public override object ConvertTo (ITypeDescriptorContext pContext,
                                      CultureInfo pCulture,
                                      object pValue,
                                      Type pDestinationType) {
      if (pDestinationType == typeof(string)) {
        if (pValue == null) {
          return string.Empty;
        }
        if (pValue is string) {
          return pValue;
        }
        if (pValue is Type) {
          return SimpleQualifiedName((Type)pValue);
        }
        // A value that is neither null, a string nor a Type converts to empty text rather than
        // throwing.
        return string.Empty;
      }
      return base.ConvertTo (pContext, pCulture, pValue, pDestinationType);
    }

    private string SimpleQualifiedName(Type pType) {
        string aqn = pType.AssemblyQualifiedName;
        int index = aqn.IndexOf (',', aqn.IndexOf (',') + 1);
        return aqn.Substring (0, index);
    }
	}
}
