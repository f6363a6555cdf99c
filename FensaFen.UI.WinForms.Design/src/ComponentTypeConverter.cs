/*
 * TypeConverter that shows a component as its site name when converting to string. Null values,
 * unsited components and other objects become empty text, and strings pass through unchanged.
 * Other target types, and conversion from strings, fall back to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace FensaFen.UI.WinForms.Design {
	/// <summary>
	/// Summary description for ComponentTypeConverter.
	/// </summary>
	internal class ComponentTypeConverter: TypeConverter {
		public ComponentTypeConverter(){
		}
    public override bool CanConvertFrom(ITypeDescriptorContext pContext, Type pSourceType) {
      return base.CanConvertFrom (pContext, pSourceType);
    }
    public override object ConvertTo(ITypeDescriptorContext pContext, CultureInfo pCulture, object pValue, Type pDestinationType) {
      if (pDestinationType == typeof(string)) {
        if (pValue == null) {
          return string.Empty;
        }
        if (pValue is string) {
          return pValue;
        }
        if (pValue is IComponent) {
          IComponent component = (IComponent) pValue;
          // A component that is not sited has no name to show, so it becomes empty text.
          if (component.Site != null) {
            return component.Site.Name;
          }
          return string.Empty;
        }
        return string.Empty;
      }
      return base.ConvertTo (pContext, pCulture, pValue, pDestinationType);
    }
	}
}
