/*
 * Marks configuration classes and properties with editor hints, and offers static lookups that
 * read those hints by reflection. The hints are whether a property is shown, whether it can be
 * edited, and which element type a class holds. When no attribute is present, the property lookups
 * fall back to visible and editable, while the element-type lookup returns null.
 */
using System;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Core.Configuration {
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public sealed class ConfigEditorAttribute : System.Attribute {

    #region Inspection

    /// <summary>
    /// Only the first matching attribute is read, and inherited attributes are searched too because
    /// the lookup passes true.
    /// </summary>
    public static bool IsPropertyVisible(PropertyInfo propInfo) {
      var att = GetAttribute(propInfo);
      if (att == null) return true;
      return att.IsVisible;
    }
    
    public static bool AllowPropertyEdit(PropertyInfo propInfo) {
      var att = GetAttribute(propInfo);
      if (att == null) return true;
      return att.AllowEdit;
    }

    public static Type GetElementType(Type type) {
      var atts = type.GetCustomAttributes(typeof(ConfigEditorAttribute), true);
      if (atts.Length > 0) {
        return (atts[0] as ConfigEditorAttribute).ElementType;
      }
      return null;
    }

    private static ConfigEditorAttribute GetAttribute(PropertyInfo propInfo) {
      var atts = propInfo.GetCustomAttributes(typeof(ConfigEditorAttribute), true);
      if (atts.Length > 0) {
        return atts[0] as ConfigEditorAttribute;
      }
      return null;
    }

    #endregion

    #region Properties

    public bool IsVisible {
      get { return _isVisible; }
      set { _isVisible = value; }
    }
    public bool AllowEdit {
      get { return _allowEdit; }
      set { _allowEdit = value; }
    }
    public Type ElementType {
      get { return _elementType; }
      set { _elementType = value; }
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// Both flags start true, so an attribute that sets only IsVisible or only AllowEdit leaves the
    /// other permissive.
    /// </summary>
    private bool _isVisible = true;
    private bool _allowEdit = true;
    private Type _elementType;

    #endregion

  }
}
