/*
 * Provides XML helpers over LINQ to XML. The Local methods qualify a bare name with the parent's
 * default namespace, so elements in a document with an xmlns declaration are found and created in
 * that namespace.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace FensaFen.Core {
  internal static class XLinqFns {
    public static XElement ToXElement(string xml) {
      // hack because of a Silverlight Framework bug.
      XElement x;
      // The StringReader is disposed once Load has returned the element.
      using (var tr = new System.IO.StringReader(xml)) {
        x = XElement.Load(tr);
      }
      return x;
    }

    public static IEnumerable<XElement> GetLocalElements(XElement element, string elementName) {
      return element.Elements(GetDefaultName(element, elementName));
    }

    public static XElement GetLocalElement(XElement element, string elementName) {
      return element.Element(GetDefaultName(element, elementName));
    }

    public static XElement GetNamedElement(XElement element, XName elementName) {
      return element.Element(elementName);
    }

    public static XElement GetNamedElement(XElement element, string elementName, string namespaceName) {
      XName xname = XName.Get(elementName, namespaceName);
      return element.Element(XName.Get(elementName, namespaceName));
    }


    /// <summary>
    /// For example, with a parent &lt;root xmlns="urn:a"&gt;, the name "item" becomes {urn:a}item;
    /// with no default namespace it stays a bare name.
    /// </summary>
    public static XName GetDefaultName(XElement parentElement, string name) {
      return XName.Get(name, parentElement.GetDefaultNamespace().NamespaceName);
    }

    public static XElement AddLocalElement(XElement parentElement, string elementName) {
      XElement xe = new XElement(GetDefaultName(parentElement, elementName));
      parentElement.Add(xe);
      return xe;
    }

    /// <summary>
    /// The attribute name is qualified with the parent's default namespace too, so it becomes a
    /// namespaced attribute when one is declared.
    /// </summary>
    public static XAttribute AddLocalAttribute(XElement parentElement, string attributeName, string value) {
      var xa = new XAttribute(GetDefaultName(parentElement,attributeName), value);
      parentElement.Add(xa);
      return xa;
    }
  }

}
