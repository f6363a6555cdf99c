/*
 * Turns a template into a node tree once and renders it against XML documents using XPath.
 * ParseTemplate splits the template at <?name ...?> instructions and nests container nodes through
 * ParentNode. Format then walks the tree with ProcessNode, appending literal text, inserted
 * values, the first true branch of an if/else-if chain and each for-each body to _output. _output
 * is recreated for each Format call while _appendCount keeps growing and only differences in it
 * are used; both fields are shared by every call on the instance. Rendering errors become a
 * TemplateException carrying the partial output with an error line.
 */
using System;
using IO = System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace FensaFen.Util.TemplateEngine {
  public class TemplateFormatter {
    private ContainerNode _parseTree;
    private IXmlNamespaceResolver _namespaceResolver;
    private StringBuilder _output;
    /// <summary>
    /// Counts Append calls, not characters; ProcessForEach compares snapshots to tell whether an
    /// item produced anything, so even an empty string appended counts as output.
    /// </summary>
    private int _appendCount;

    public static void Format(string template, string xml, string outputFilename) {
      Format(template, xml, outputFilename, null);
    }
    public static void Format(string template, string xml, string outputFilename, IXmlNamespaceResolver namespaceResolver) {
      string buffer;
      try {
        // A TemplateException still writes its DocWithErrorMsgs, ignoring any write failure, and
        // is rethrown; other exceptions, such as XML load errors or unknown instructions,
        // propagate without writing.
        buffer = Format(template, xml, namespaceResolver);
      } catch (TemplateException te) {
        buffer = te.DocWithErrorMsgs;

        try {
          WriteFile(outputFilename, buffer);
        } catch { };
        throw;
      }
      // Only replaces current file contents if no error in writing template.
      WriteFile(outputFilename, buffer);
    }

    // Allows output to go to a file even if the file is readonly.
    private static void WriteFile(string fileName, string text) {
      if (IO.File.Exists(fileName)) {

        IO.FileAttributes atts = IO.File.GetAttributes(fileName);
        // The read-only flag is cleared just for the write, and the finally restores the original
        // attributes even when the write throws.
        if ((atts & IO.FileAttributes.ReadOnly) > 0) {
          try {
            IO.File.SetAttributes(fileName, atts & ~IO.FileAttributes.ReadOnly);
            IO.File.WriteAllText(fileName, text);
          } finally {
            IO.File.SetAttributes(fileName, atts);
          }
        } else {
          IO.File.WriteAllText(fileName, text);
        }
      } else {
        IO.File.WriteAllText(fileName, text);
      }
    }

    public static string Format(string template, string xml, IXmlNamespaceResolver namespaceResolver) {
      TemplateFormatter tf = new TemplateFormatter(template, namespaceResolver);
      return tf.Format(xml);
    }

    // It is faster to create the XmlManager once and use it across multiple modules than it is
    // to create it each time.
    public TemplateFormatter(string template) : this(template, null) { }
    public TemplateFormatter(string template, IXmlNamespaceResolver namespaceResolver) {
      _parseTree = ParseTemplate(template);
      // The fallback manager has no prefixes declared, so XPath using namespace prefixes needs a
      // caller-supplied resolver.
      if (namespaceResolver == null) {
        NameTable nt = new NameTable();
        _namespaceResolver = new XmlNamespaceManager(nt);
      } else {
        _namespaceResolver = namespaceResolver;
      }
    }

    public string Format(string xml) {
      XPathNavigator navigator = ToXPathNavigator(xml);
      // Moves from the document root to its first child, normally the document element, so
      // template XPath is evaluated relative to it.
      navigator.MoveToFirstChild();
      return Format(navigator);
    }
    public string Format(XPathNavigator navigator) {
      _output = new StringBuilder();
      try {
        foreach (TemplateNode node in _parseTree.Nodes) {
          ProcessNode(navigator, node);
        }

        return _output.ToString();
      } catch (Exception te) {
        // Every exception is caught, so XPath failures also surface as a TemplateException with
        // the output so far plus the error message.
        Append("\n\n*** Error occurred in template processing ***");
        Append(te.Message);

        throw new TemplateException(te.Message, _output.ToString());
      }
    }

    private static XPathNavigator ToXPathNavigator(string xml) {
      XPathNavigator nav;
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.DtdProcessing = DtdProcessing.Parse;
      settings.XmlResolver = null;
      using (IO.StringReader sr = new IO.StringReader(xml))
      using (XmlReader reader = XmlReader.Create(sr, settings)) {

        XPathDocument doc = new XPathDocument(reader);
        nav = doc.CreateNavigator();
      }
      return nav;
    }

    private void ProcessNode(XPathNavigator navigator, TemplateNode node) {
      // Only text, insert, if and for-each nodes are placed in a container's Nodes; else-if nodes
      // are reached through ElseIfNode and end nodes are not stored.
      switch (node.NodeType) {
        case NodeType.Text:
          Append(((TextNode)node).Output);
          break;
        case NodeType.Insert:
          ProcessInsert(navigator, node as InsertNode);
          break;
        case NodeType.IncludeIf:
          ProcessIncludeIfOrIncludeElseIf(navigator, node as IncludeIfNode);
          break;
        case NodeType.ForEach:
          ProcessForEach(navigator, node as ForEachNode);
          break;
        default:
          throw new TemplateException("Eval error: Unknown node type: " + node.NodeType);
      }
    }

    /// <summary>
    /// An attribute name is read from the current node as an attribute in no namespace. Otherwise a
    /// node-set result yields its first node's string value. Numbers and booleans are not strings,
    /// so they fall back to DefaultValue.
    /// </summary>
    private void ProcessInsert(XPathNavigator navigator, InsertNode node) {
      string attrValue;
      try {
        object o;
        if (node.AttributeName != null) {
          o = navigator.GetAttribute(node.AttributeName, string.Empty);
        } else {
          o = navigator.Evaluate(node.XPath, _namespaceResolver);
          XPathNodeIterator iter = o as XPathNodeIterator;
          if (iter != null) {
            // Only the first selected node's string value is used; an empty selection yields null
            // and so falls to DefaultValue.
            o = iter.MoveNext() ? iter.Current.Value : null;
          }
        }
        attrValue = o as string;
        // An empty value counts as missing, so DefaultValue="" is what permits an empty result;
        // this throw is caught just below and rewrapped with it as the inner exception.
        if (string.IsNullOrEmpty(attrValue)) {
          if (node.DefaultValue == null) {
            throw new TemplateException(String.Format("Eval error: Unable to locate a value for either XPath: '{0}' or Attribute: '{1}' and no DefaultValue was set",
              node.XPath, node.AttributeName));
          }
          attrValue = node.DefaultValue;
        }
      } catch (Exception e) {
        throw new TemplateException(String.Format("Eval error: Unable to evaluate either XPath: '{0}' or Attribute: '{1}'", node.XPath, node.AttributeName), e);
      }

      // Give tests a chance to make it standalone
      if (node.BegPad != null) {
        // BegPad is the indentation before a non-standalone instruction and is written even when
        // the value is empty.
        Append(node.BegPad);
      }

      // Only append if not empty
      if (!string.IsNullOrEmpty(attrValue)) {
        Append(attrValue);
      }
    }

    private void ProcessIncludeIfOrIncludeElseIf(XPathNavigator navigator, ConditionNode node) {
      // Tries each condition in the chain in order and stops at the first true one; when none is
      // true, only BegPad text is written.
      if (ProcessConditionNode(navigator, node)) {
        return;
      }

      // Evaluate elseif condition
      if (node.ElseIfNode == null) {
        return;
      }
      ProcessIncludeIfOrIncludeElseIf(navigator, node.ElseIfNode);
    }

    private bool ProcessConditionNode(XPathNavigator navigator, ConditionNode node) {
      object o = navigator.Evaluate(node.XPathCondition, _namespaceResolver);
      // The XPath must yield a boolean; a node-set or string result is not converted and raises an
      // error instead.
      if (!(o is bool)) {
        throw new TemplateException("Eval error: Unable to evaluate: " + node.XPathCondition);
      }

      // Give tests a chance to make it standalone
      if (node.BegPad != null) {
        // Written before the result is known, so every evaluated condition in the chain emits its
        // BegPad even when false.
        Append(node.BegPad);
      }

      if (!((bool)o)) {
        return false;
      }

      foreach (TemplateNode n in node.Nodes) {
        ProcessNode(navigator, n);
      }

      return true;
    }

    private void ProcessForEach(XPathNavigator navigator, ForEachNode node) {
      XPathNodeIterator iter = navigator.Select(node.XPath, _namespaceResolver);
      bool more = iter.MoveNext();
      if (!more) {
        // Only zero versus nonzero matters here: any MinOccurs above zero just requires at least
        // one selected node.
        if (node.MinOccurs == 0) {
          return;
        } else {
          throw new TemplateException("Eval error: Syntax appears OK, but NO Elements Selected For: " + node.XPath);
        }
      }

      // Give tests a chance to make it standalone.
      if (node.BegPad != null) {
        Append(node.BegPad);
      }

      // If the iter has some values, now cycle for only pieces that should show up for this ForEach
      bool suppressSeparator = true;
      // Holds _appendCount right after the latest separator; if it still equals _appendCount after
      // the loop, nothing followed that separator.
      int rememberPrevSepCount = -1;
      int sepLen = node.Separator.Length;
      while (more) {
        // A separator goes before an item only when the previous item produced output. E.g. with
        // separator ", " and items giving x, nothing, z: the empty item turns suppression on, so z
        // follows with no second separator, giving "x, z". intAppending is taken after the
        // separator, so the separator never counts as item output.
        if (!suppressSeparator) {
          Append(node.Separator);
          rememberPrevSepCount = _appendCount;
        }
        // Temporarily evaluate nodes to see if they generate anything
        int intAppending = _appendCount;
        foreach (TemplateNode theTemplateNode in node.Nodes) {
          ProcessNode(iter.Current, theTemplateNode);
        }
        suppressSeparator = (_appendCount <= intAppending);

        more = iter.MoveNext();
      }

      // last item generated nothing, so drop the trailing separator
      if (sepLen > 0 && rememberPrevSepCount == _appendCount && suppressSeparator) {
        // E.g. items x, y and an empty last item: the ", " before the empty item is the last thing
        // appended, so it is cut off here, giving "x, y".
        _output.Remove(_output.Length - sepLen, sepLen);
      }
    }

    /// <summary>
    /// A wrapper around the StringBuilderObject to allow adding generic append behavior.
    /// </summary>
    /// <param name="text"></param>
    private void Append(string text) {
      _output.Append(text);
      _appendCount++;
    }

    private ContainerNode ParseTemplate(string template) {
      // An instruction is <?word, whitespace, then the shortest text up to ?>, all on one line
      // since . excludes newlines; any such tag, an XML declaration included, is treated as an
      // instruction. The capture group makes Regex.Split keep each instruction as a piece, so
      // possibly empty text pieces alternate with instructions and begin and end the array.
      string regex = @"(<\?\w+\s+.*?\?>)";
      string[] pieces = Regex.Split(template, regex);

      ContainerNode top = new ContainerNode(null);
      ContainerNode currentContainer = top;
      TemplateNode prev = null;
      int i = 0;
      foreach (string piece in pieces) {
        if (currentContainer == null) {
          throw new TemplateException("Parse error: Too many 'End' elements encountered near \n" );
        }
        i++;

        // Build node that knows its previous node.
        TemplateNode curr = prev;
        prev = TemplateNode.BuildNode(piece);
        // Every piece is linked to the node built just before it, even text later dropped as
        // empty, because Reduce and CalcStandalone inspect PreviousNode to place whitespace.
        prev.PreviousNode = curr;

        if (prev is TextNode) {
          TextNode tn = prev as TextNode;
          tn.Reduce();
          if (!tn.IsEmpty) {
            currentContainer.Nodes.Add(prev);
          }
        } else if (prev is IncludeElseIfNode) {
          if (!(currentContainer is ConditionNode)) {
            throw new TemplateException("IncludeElseIf must occur after an IncludeIf or an IncludeElseIf");
          }
          // An else-if is hung on the current condition's ElseIfNode rather than added to Nodes,
          // and becomes the container for the following pieces; a further else-if chains from it.
          ConditionNode cn = prev as IncludeElseIfNode;
          ((ConditionNode)currentContainer).ElseIfNode = cn;
          cn.ParentNode = currentContainer;
          currentContainer = cn;
        } else if (prev is ContainerNode) {
          currentContainer.Nodes.Add(prev);
          ContainerNode cn = prev as ContainerNode;
          cn.ParentNode = currentContainer;
          currentContainer = cn;
        } else if (prev is IEndNode) {
          if (!currentContainer.IsValidEndNode(prev)) {
            throw new TemplateException(string.Format( "Parse error: Incorrect type of end node: ParentNode '{0}' is not a valid parent for an EndNode of '{1}' at ...:\n{2}", currentContainer.GetType() , prev.GetType(),  GetStringNear(currentContainer  )));
          }
          // cleanup after includeelseif
          if (currentContainer is IncludeElseIfNode) {
            // Climbs back through the chain to the if node, e.g. if A, else-if B, else-if C goes C
            // to B to A, then the line below leaves A for its parent.
            currentContainer = currentContainer.ParentNode;
            while (currentContainer is IncludeElseIfNode) {
              currentContainer = currentContainer.ParentNode;
            }
          }
          currentContainer = currentContainer.ParentNode;
        } else {
          currentContainer.Nodes.Add(prev);
        }
      }

      // Any container still open at the end of the template is an error.
      if (!object.ReferenceEquals(top, currentContainer)) {
        throw new TemplateException("Parse error: Insufficient number of 'End' elements encountered");
      }

      return top;
    }
    private string GetStringNear(TemplateNode node) {
      string s;
      if (node == null) {
        s = string.Empty;
      } else if (node is ContainerNode) {
        // Shows the container's argument text and its last child so the error points near where
        // nesting went wrong.
        TemplateNode lastNode = ContainerNode.LastOrDefault<TemplateNode>((node as ContainerNode).Nodes);
        if (lastNode == null) {
          s = node.Text;
        } else {
          s = node.Text + "\n { ... stuff ... }\n" + lastNode.Text;
        }
      } else {
        s = node.Text;
      }
      return s;
    }
  }
}
