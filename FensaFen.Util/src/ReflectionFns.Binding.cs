using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace FensaFen.Util {
  // The members of ReflectionFns that the classic UI binding (FensaFen.UI, FensaFen.UI.WinForms) calls.
  public static partial class ReflectionFns {

    /// <summary>
    /// The maximum text length the property declares through an attribute with an int MaxLength or
    /// MaximumLength (e.g. StringLength/MaxLength annotations); 0 when it declares none.
    /// </summary>
    public static int GetMaxTextLength(PropertyDescriptor pDescriptor) {
      if (pDescriptor == null) return 0;
      foreach (Attribute attribute in pDescriptor.Attributes) {
        foreach (var name in new[] { "MaxLength", "MaximumLength" }) {
          var prop = attribute.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
          if (prop != null && prop.PropertyType == typeof(int)) {
            var length = (int)prop.GetValue(attribute, null);
            if (length > 0) return length;
          }
        }
      }
      return 0;
    }

    /// <summary>
    /// The type of the items a BindingSource serves: the item type of its list (or of the list its
    /// DataMember names), the type it holds when its DataSource is a Type, or the type of a single
    /// object; null when it has no DataSource.
    /// </summary>
    public static Type GetBindingSourceItemType(BindingSource pBindingSource) {
      if (pBindingSource == null || pBindingSource.DataSource == null) return null;
      object source = pBindingSource.DataSource;
      if (!string.IsNullOrEmpty(pBindingSource.DataMember)) {
        source = pBindingSource.List;
      } else if (source is BindingSource) {
        return GetBindingSourceItemType((BindingSource)source);
      }
      var adaptiveList = source as AdaptiveList;
      if (adaptiveList != null && adaptiveList.ItemType != null) return adaptiveList.ItemType;
      var type = GetListItemType(source);
      if (type != null) return type;
      if (source is Type) return (Type)source; // a type stands for its items, as on .NET (Mono's ListBindingHelper gives RuntimeType)
      return ListBindingHelper.GetListItemType(source);
    }
  }
}
