/*
 * Extension methods that read and write attributes of LINQ to XML elements as typed values. Every
 * getter reads through GetAttributeAsString, which turns a null element or a missing attribute
 * into an empty string. The typed getters then treat empty text as absent and return their
 * fallback or null. Every setter turns its value into text and ends in the five-argument
 * SetAttribute, which adds, updates or removes the attribute and reports whether the element
 * changed.
 */
namespace FensaFen.VisualStudio.OM.Designer {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Xml.Linq;

  public static class XHelper {

    /// <summary>
    /// Text that names no member of TEnum gives nullValue instead of throwing. Enum.TryParse also
    /// accepts numeric text such as "3".
    /// </summary>
    public static TEnum GetAttributeAsEnum<TEnum>(this XElement parent, XName attributeName, TEnum nullValue) where TEnum : struct {
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      TEnum value;
      if (Enum.TryParse(attribute, out value))
        return value;
      return nullValue;
    }

    /// <summary>
    /// EnumClass.Parse returning null also falls back to nullValue, so unknown text never reaches
    /// the caller as null unless nullValue is null.
    /// </summary>
    public static T GetAttributeAsEnumClass<T>(this XElement parent, XName attributeName, T nullValue) where T : FensaFen.Core.EnumClass {
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      var value = FensaFen.Core.EnumClass.Parse<T>(attribute);
      if (value != null)
        return value;
      return nullValue;
    }

    /// <summary>
    /// An attribute with an empty value and a missing attribute both give "", so callers cannot
    /// tell the two apart.
    /// </summary>
    public static string GetAttributeAsString(this XElement parent, XName attributeName) {
      if (parent == null) return string.Empty;
      var attribute = parent.Attribute(attributeName);
      if (attribute != null)
        return attribute.Value;
      return string.Empty;
    }

    /// <summary>
    /// Unlike the overload above, empty text is replaced by nullValue.
    /// </summary>
    public static string GetAttributeAsString(this XElement parent, XName attributeName, string nullValue) {
      if (parent == null) return nullValue;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      return attribute;
    }

    /// <summary>
    /// Only empty text falls back; any other text that is not "true" or "false" (in any letter
    /// case) makes bool.Parse throw FormatException.
    /// </summary>
    public static bool GetAttributeAsBool(this XElement parent, XName attributeName, bool nullValue) {
      if (parent == null) return nullValue;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      return bool.Parse(attribute);
    }

    /// <summary>
    /// Same parsing as GetAttributeAsBool, but absence is reported as null instead of a
    /// caller-chosen value.
    /// </summary>
    public static bool? GetAttributeAsNullableBool(this XElement parent, XName attributeName) {
      if (parent == null) return null;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return null;
      return bool.Parse(attribute);
    }

    /// <summary>
    /// int.Parse reads with the current culture. Non-numeric text throws FormatException, and text
    /// beyond Int32 range throws OverflowException. For example, "12" gives 12 and "" gives
    /// nullValue.
    /// </summary>
    public static int GetAttributeAsInt(this XElement parent, XName attributeName, int nullValue) {
      if (parent == null) return nullValue;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      return int.Parse(attribute);
    }

    public static int? GetAttributeAsNullableInt(this XElement parent, XName attributeName) {
      if (parent == null) return null;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return null;
      return int.Parse(attribute);
    }

    public static DateTime GetAttributeAsDateTime(this XElement parent, XName attributeName, DateTime nullValue) {
      if (parent == null) return nullValue;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return nullValue;
      // Parsed with the current culture, which also accepts the round-trip text written by the
      // DateTime setter.
      return DateTime.Parse(attribute, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);
    }

    public static DateTime? GetAttributeAsNullableDateTime(this XElement parent, XName attributeName) {
      if (parent == null) return null;
      var attribute = GetAttributeAsString(parent, attributeName);
      if (string.IsNullOrEmpty(attribute))
        return null;
      return DateTime.Parse(attribute, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);
    }

    public static bool SetAttribute(this XElement parent, XName attributeName, bool value) {
      return SetAttribute(parent, attributeName, value ? "true" : "false");
    }

    /// <summary>
    /// Written with the current culture, which matches the culture int.Parse uses when reading it
    /// back.
    /// </summary>
    public static bool SetAttribute(this XElement parent, XName attributeName, int value) {
      return SetAttribute(parent, attributeName, value.ToString());
    }

    public static bool SetAttribute(this XElement parent, XName attributeName, DateTime value) {
      // Round-trip text, the same under every culture and to the tick.
      return SetAttribute(parent, attributeName, value.ToString("o", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes the member name, or a comma-separated name list for a flags combination, which
    /// GetAttributeAsEnum parses back.
    /// </summary>
    public static bool SetAttribute<TEnum>(this XElement parent, XName attributeName, TEnum value) where TEnum : struct {
      return SetAttribute(parent, attributeName, value.ToString());
    }

    /// <summary>
    /// removeIfEmpty is true, so a null or empty value removes the attribute rather than writing
    /// empty text.
    /// </summary>
    public static bool SetAttribute(this XElement element, XName attributeName, string value) {
      return SetAttribute(element, attributeName, value, null, true);
    }

    /// <summary>
    /// A null value removes the attribute. Otherwise the Name is stored, which
    /// GetAttributeAsEnumClass hands to EnumClass.Parse.
    /// </summary>
    public static bool SetAttributeWithEnumClass<T>(this XElement parent, XName attributeName, T value) where T : FensaFen.Core.EnumClass {
      if (value == null)
        return SetAttribute(parent, attributeName, null as string, null, true);
      return SetAttribute(parent, attributeName, value.Name, null, true);
    }

    public static bool SetAttribute(this XElement parent, XName attributeName, string value, string defaultValue) {
      return SetAttribute(parent, attributeName, value, defaultValue, true);
    }

    /// <summary>
    /// The default is compared as text. For example, SetAttribute(e, "x", false, false) removes an
    /// existing x="false" and adds nothing when x is missing.
    /// </summary>
    public static bool SetAttribute(this XElement parent, XName attributeName, bool value, bool defaultValue) {
      return SetAttribute(parent, attributeName, value ? "true" : "false", defaultValue ? "true" : "false");
    }

    public static bool SetAttribute<TEnum>(this XElement parent, XName attributeName, TEnum value, TEnum defaultValue) where TEnum : struct {
      return SetAttribute(parent, attributeName, value.ToString(), defaultValue.ToString(), true);
    }

    /// <summary>
    /// A null defaultValue disables the default comparison, so every non-null value is written.
    /// </summary>
    public static bool SetAttributeWithEnumClass<T>(this XElement parent, XName attributeName, T value, T defaultValue) where T : FensaFen.Core.EnumClass {
      if (value == null)
        return SetAttribute(parent, attributeName, null as string, null, true);
      if (defaultValue != null)
        return SetAttribute(parent, attributeName, value.Name, defaultValue.Name, true);
      return SetAttribute(parent, attributeName, value.Name, null, true);
    }

    /// <summary>
    /// Returns true only when the element was changed by an add, a value change or a removal. A
    /// null element returns false.
    /// </summary>
    public static bool SetAttribute(this XElement element, XName attributeName, string value, string defaultValue, bool removeIfEmpty) {
      // element may be null sometimes 
      if (element == null) return false;
      var attribute = element.Attribute(attributeName);
      if (attribute == null) {
        if (removeIfEmpty && string.IsNullOrEmpty(value))
          // nothing to do
          return false;
        // Keeps default values implicit: an attribute equal to the default is never created.
        if ((defaultValue != null) && (value == defaultValue))
          // nothing to do
          return false;
        else
          element.Add(new XAttribute(attributeName, value));
      } else {
        // Trace: with x="true", value "true" and default "true", the values are equal but match
        // the default, so the check below falls through and the attribute is removed, returning
        // true.
        var currentValue = attribute.Value;
        if (currentValue == null) {
          if (string.IsNullOrEmpty(value))
            // nothing to do
            return false;
        } else {
          // An identical value returns false, unless it is the default text, which is removed
          // below.
          if (currentValue.Equals(value) && (defaultValue == null || value != defaultValue))
            // nothing to do
            return false;
        }
        // force attribute to be removed if value is null
        if (removeIfEmpty && string.IsNullOrEmpty(value)) attribute.Remove();
        else if ((defaultValue != null) && (value == defaultValue)) attribute.Remove();
        else attribute.Value = value;
      }
      return true;
    }

    /// <summary>
    /// A null element or a missing attribute is a silent no-op. Unlike SetAttribute, this method
    /// reports no change flag.
    /// </summary>
    public static void RemoveAttribute(this XElement element, XName attributeName) {
      if (element == null) return;
      var attribute = element.Attribute(attributeName);
      if (attribute == null) return;
      attribute.Remove();
    }

  }
}
