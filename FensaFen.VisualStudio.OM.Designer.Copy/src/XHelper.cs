/*
 * Extension methods that read and write XML attributes on an XElement as text, with typed wrappers
 * for enums, EnumClass values, booleans, integers and dates. Every reader goes through the
 * two-argument GetAttributeAsString, which turns a null element or missing attribute into an empty
 * string, so callers cannot tell missing from empty. Every SetAttribute and
 * SetAttributeWithEnumClass overload ends in the five-argument SetAttribute, which compares text
 * against an optional default, removes the attribute for empty or default values and returns true
 * only when the element was modified.
 */
namespace FensaFen.VisualStudio.OM.Designer {
  using System;
  using System.Globalization;
  using System.Xml.Linq;
  using FensaFen.Core;
  using FensaFen.EntityModel.Edm.Metadata;

  public static class XHelper {

    /// <summary>
    /// Enum.TryParse here is case-sensitive and also accepts numeric text; a missing, empty or
    /// unrecognised name gives nullValue.
    /// </summary>
    public static TEnum GetAttributeAsEnum<TEnum>(this XElement parent, XName attributeName, TEnum nullValue)
      where TEnum : struct {
      string s = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(s)) {
        return nullValue;
      } else {
        TEnum result;
        if (Enum.TryParse<TEnum>(s, out result)) {
          return result;
        } else {
          return nullValue;
        }
      }
    }

    /// <summary>
    /// Unlike GetAttributeAsEnum, the text goes to EnumClass.Parse, and only a null result falls
    /// back to nullValue.
    /// </summary>
    public static T GetAttributeAsEnumClass<T>(this XElement parent, XName attributeName, T nullValue)
      where T : EnumClass {
      string s = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(s)) {
        return nullValue;
      } else {
        T result = EnumClass.Parse<T>(s);
        if (result != null) {
          return result;
        } else {
          return nullValue;
        }
      }
    }

    /// <summary>
    /// A null element and a missing attribute both give String.Empty, never null.
    /// </summary>
    public static string GetAttributeAsString(this XElement parent, XName attributeName) {
      if (parent == null) {
        return String.Empty;
      }
      XAttribute attrib = parent.Attribute(attributeName);
      if (attrib != null) {
        return attrib.Value;
      } else {
        return String.Empty;
      }
    }

    /// <summary>
    /// An attribute that is present but empty also yields nullValue, so nullValue stands for
    /// missing and empty alike.
    /// </summary>
    public static string GetAttributeAsString(this XElement parent, XName attributeName, string nullValue) {
      if (parent == null) {
        return nullValue;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return nullValue;
      }
      return result;
    }

    /// <summary>
    /// Boolean.Parse accepts true or false in any letter case; other non-empty text throws
    /// FormatException instead of returning nullValue.
    /// </summary>
    public static Boolean GetAttributeAsBool(this XElement parent, XName attributeName, Boolean nullValue) {
      if (parent == null) {
        return nullValue;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return nullValue;
      } else {
        return Boolean.Parse(result);
      }
    }

    public static Boolean? GetAttributeAsNullableBool(this XElement parent, XName attributeName) {
      if (parent == null) {
        return null;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return null;
      } else {
        return Boolean.Parse(result);
      }
    }

    /// <summary>
    /// Int32.Parse uses the current culture and throws on non-numeric or out-of-range text; only a
    /// null element or a missing or empty attribute gives nullValue.
    /// </summary>
    public static Int32 GetAttributeAsInt(this XElement parent, XName attributeName, Int32 nullValue) {
      if (parent == null) {
        return nullValue;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return nullValue;
      } else {
        return Int32.Parse(result);
      }
    }

    /// <summary>
    /// Same parsing rules as GetAttributeAsInt, with null in place of a fallback value.
    /// </summary>
    public static Int32? GetAttributeAsNullableInt(this XElement parent, XName attributeName) {
      if (parent == null) {
        return null;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return null;
      } else {
        return Int32.Parse(result);
      }
    }

    public static DateTime GetAttributeAsDateTime(this XElement parent, XName attributeName, DateTime nullValue) {
      if (parent == null) {
        return nullValue;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return nullValue;
      } else {
        // Parsed with the current culture, which also accepts the round-trip text written by the
        // DateTime setter.
        return DateTime.Parse(result, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);
      }
    }

    public static DateTime? GetAttributeAsNullableDateTime(this XElement parent, XName attributeName) {
      if (parent == null) {
        return null;
      }
      string result = parent.GetAttributeAsString(attributeName);
      if (String.IsNullOrEmpty(result)) {
        return null;
      } else {
        return DateTime.Parse(result, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);
      }
    }

    /// <summary>
    /// Writes lowercase true or false, which GetAttributeAsBool reads back.
    /// </summary>
    public static Boolean SetAttribute(this XElement parent, XName attributeName, Boolean value) {
      return parent.SetAttribute(attributeName, value ? "true" : "false");
    }

    public static Boolean SetAttribute(this XElement parent, XName attributeName, Int32 value) {
      return parent.SetAttribute(attributeName, value.ToString());
    }

    /// <summary>
    /// The invariant o format keeps full precision and the DateTimeKind, which the RoundtripKind
    /// parse in the readers restores.
    /// </summary>
    public static Boolean SetAttribute(this XElement parent, XName attributeName, DateTime value) {
      return parent.SetAttribute(attributeName, value.ToString("o", CultureInfo.InvariantCulture));
    }

    public static Boolean SetAttribute<TEnum>(this XElement parent, XName attributeName, TEnum value)
      where TEnum : struct {
      return parent.SetAttribute(attributeName, value.ToString());
    }

    /// <summary>
    /// No default is passed, so only an empty or null value removes the attribute.
    /// </summary>
    public static Boolean SetAttribute(this XElement element, XName attributeName, string value) {
      return element.SetAttribute(attributeName, value, null);
    }
    
    /// <summary>
    /// Writes the EnumClass Name; a null value removes the attribute through the empty-value rule.
    /// </summary>
    public static Boolean SetAttributeWithEnumClass<T>(this XElement parent, XName attributeName, T value)
      where T : EnumClass {
      if (value == null) {
        return parent.SetAttribute(attributeName, null, null);
      } else {
        return parent.SetAttribute(attributeName, value.Name, null);
      }
    }

    public static Boolean SetAttribute(this XElement parent, XName attributeName, string value, string defaultValue) {
      return parent.SetAttribute(attributeName, value, defaultValue, true);
    }

    /// <summary>
    /// Both booleans become lowercase text first, so passing true as the default removes a stored
    /// true.
    /// </summary>
    public static Boolean SetAttribute(this XElement parent, XName attributeName, Boolean value, Boolean defaultValue) {
      return parent.SetAttribute(attributeName, value ? "true" : "false", defaultValue ? "true" : "false");
    }

    public static Boolean SetAttribute<TEnum>(this XElement parent, XName attributeName, TEnum value, TEnum defaultValue)
      where TEnum : struct {
      return parent.SetAttribute(attributeName, value.ToString(), defaultValue.ToString());
    }

    /// <summary>
    /// A null defaultValue means no default, so every non-null value is written; when both are
    /// given, writing the default's Name removes the attribute.
    /// </summary>
    public static Boolean SetAttributeWithEnumClass<T>(this XElement parent, XName attributeName, T value, T defaultValue)
      where T : EnumClass {
      if (value == null) {
        return parent.SetAttribute(attributeName, null, null);
      } else {
        if (defaultValue != null) {
          return parent.SetAttribute(attributeName, value.Name, defaultValue.Name);
        } else {
          return parent.SetAttribute(attributeName, value.Name, null);
        }
      }
    }

    public static Boolean SetAttribute(this XElement element, XName attributeName, string value, string defaultValue, Boolean removeIfEmpty) {
      if (element == null) {
        return false;
      }
      XAttribute attrib = element.Attribute(attributeName);
      // With no attribute yet, an empty value or a value equal to defaultValue adds nothing and
      // returns false.
      if (attrib == null) {
        if (removeIfEmpty && String.IsNullOrEmpty(value)) {
          return false;
        }
        if (defaultValue != null && value == defaultValue) {
          return false;
        }
        element.Add(new XAttribute(attributeName, value));
      } else {
        string current = attrib.Value;
        if (current != null) {
          // An unchanged value returns false, except when it equals defaultValue: an attribute
          // holding TwoWay, with TwoWay as both value and default, skips this return and is
          // removed below.
          if (current.Equals(value) && (defaultValue == null || value != defaultValue)) {
            return false;
          }
        } else {
          if (String.IsNullOrEmpty(value)) {
            return false;
          }
        }
        // From here every path changes the element: a stored OneWay with value TwoWay and default
        // TwoWay is removed, while a stored TwoWay with value OneWay and default TwoWay is
        // overwritten with OneWay.
        if (removeIfEmpty && String.IsNullOrEmpty(value)) {
          attrib.Remove();
        } else if (defaultValue != null && value == defaultValue) {
          // NOTE: We need the default value passed in here to support the
          //       non-default generation options. If this attribute exists
          //       with a default value, but the user changed their settings,
          //       we need to remove the value from the XML
          attrib.Remove();
        } else {
          attrib.Value = value;
        }
      }
      return true;
    }

    /// <summary>
    /// Does nothing for a null element or a missing attribute.
    /// </summary>
    public static void RemoveAttribute(this XElement element, XName attributeName) {
      if (element == null) {
        return;
      }
      XAttribute attrib = element.Attribute(attributeName);
      if (attrib == null) {
        return;
      }
      attrib.Remove();
    }
  }
}
