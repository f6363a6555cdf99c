/*
 * Reads an XML attribute by exact name, returning an empty string instead of null when the element
 * has no such attribute.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.TemplateWizards {
  internal static class ElementExtensions {
    public static String GetOptionalAttributeValue(this XElement element, String attrName) {
      var attr = element.Attributes().FirstOrDefault(e => e.Name == attrName);
      if (attr != null)
        return attr.Value;
      return String.Empty;
    }
  }
}
