using System;
using System.IO;
using System.Xml;

namespace FensaFen.Util {
  /// <summary>
  /// Helpers for XML documents and nodes.
  /// </summary>
  public static class XmlFns {

    /// <summary>Whether the XPath expression selects a node under the given node.</summary>
    public static bool NodeExists(XmlNode pNode, string pXPath, XmlNamespaceManager pNamespaceManager) {
      return pNode.SelectSingleNode(pXPath, pNamespaceManager) != null;
    }

    public static XmlDocument ReadXmlFile(string pFileName) {
      var doc = new XmlDocument { XmlResolver = null };
      doc.Load(pFileName);
      return doc;
    }

    public static void WriteXmlFile(string pFileName, XmlDocument pDocument) {
      using (var writer = XmlWriter.Create(pFileName, new XmlWriterSettings { Indent = true })) {
        pDocument.Save(writer);
      }
    }
  }

  /// <summary>
  /// An XmlDocument with XPath helpers.
  /// </summary>
  public class TypedXmlDocument : XmlDocument {
    public TypedXmlDocument() { XmlResolver = null; }

    /// <summary>Whether the XPath expression selects a node of the document.</summary>
    public bool NodeExists(string pXPath, XmlNamespaceManager pNamespaceManager) {
      return XmlFns.NodeExists(this, pXPath, pNamespaceManager);
    }
  }
}
