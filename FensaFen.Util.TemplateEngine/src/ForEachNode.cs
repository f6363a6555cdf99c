using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FensaFen.Util.TemplateEngine {
  // Strictly speaking we don't need this since we don't need the typing except during parse -
  // but leave it in for better diagnostics support
  [DebuggerDisplay("ForEachNode: {XPath}:{MinOccurs}:{Separator}")]
  internal class ForEachNode : ContainerNode {

    public ForEachNode(string text) : base(text) {
      string lessComments = RemoveComment(Text);

      // grab an optional MinOccurs preceded by at least 1 whitespace
      Match m = Regex.Match(lessComments, @".*(MinOccurs\s*=\s*(\d+)).*", RegexOptions.IgnoreCase);
      // Group 1 is the whole assignment, cut out so it doesn't stay in the XPath; group 2 is the
      // digits. Values above 32767 fail Convert.ToInt16.
      if (m.Groups.Count == 3) {
        try {
          string assignment = m.Groups[1].Value;
          string digits = m.Groups[2].Value;
          MinOccurs = Convert.ToInt16(digits);
          lessComments = lessComments.Replace(assignment, "");
        } catch {
          throw new TemplateException("Unable to convert MinOccurs string to integer in " + text);
        }
      } else {
        // By default at least one element must be selected.
        MinOccurs = 1;
      }

      // grab an optional Separator preceded by at least 1 whitespace
      m = Regex.Match(lessComments, @".*(Separator\s*=\s*['""](.*)['""]).*", RegexOptions.IgnoreCase);
      // Greedy, so the value ends at the last quote in the text; either quote character opens or
      // closes it.
      if (m.Groups.Count == 3) {
        string assignment = m.Groups[1].Value;
        Separator = m.Groups[2].Value;
        lessComments = lessComments.Replace(assignment, "");
      } else {
        // An empty separator joins items directly and skips the trailing-separator removal.
        Separator = string.Empty;
      }

      XPath = lessComments.Trim();

    }

    public override bool IsValidEndNode(TemplateNode node) {
      return (node.NodeType == NodeType.EndForEach);
    }

    public override NodeType NodeType {
      get { return NodeType.ForEach; }
    }

    private string _XPath;

    public string XPath {
      get { return _XPath; }
      set { _XPath = value; }
    }

    private string _Separator;

    public string Separator {
      get { return _Separator; }
      set { _Separator = value; }
    }

    private int _MinOccurs;

    public int MinOccurs {
      get { return _MinOccurs; }
      set { _MinOccurs = value; }
    }
  }

  // Strictly speaking we don't need this since we don't need the typing except during parse -
  // but leave it in for better diagnostics support
  [DebuggerDisplay("EndForEachNode")]
  internal class EndForEachNode : InstructionNode, IEndNode {
    public System.Type ContainerNodeType {
      get { return typeof(ForEachNode); }
    }
    public override NodeType NodeType {
      get { return NodeType.EndForEach; }
    }
  }

}
