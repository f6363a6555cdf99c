using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace FensaFen.Util.TemplateEngine {
  /// <summary>
  /// Inserts the value at the given xpath location. For attribute values,
  /// the format used in xpath is @attributename 
  /// </summary> 
  [DebuggerDisplay("InsertNode: XPath={XPath} Attribute={Attribute} DefaultValue={DefaultValue}")]
  internal class InsertNode : InstructionNode {
    // Strictly speaking we don't need this since we don't need the typing except during parse -
    // but leave it in for better diagnostics support

    public InsertNode(string text)
      : base(text) {
      // DefaultValue is parsed first and cut out, leaving just the XPath or attribute.
      string lessComments = RemoveComment(text);

      // Grab an optional DefaultValue preceded by at least 1 whitespace
      Match m = Regex.Match(lessComments, @".*(DefaultValue\s*=\s*['""](.*)['""]).*", RegexOptions.IgnoreCase);
      if (m.Groups.Count == 3) {
        string defaultAssignment = m.Groups[1].Value;
        DefaultValue = m.Groups[2].Value;
        lessComments = lessComments.Replace(defaultAssignment, "");
      } else {
        // Null, not empty, means no default, so a missing or empty value makes formatting fail.
        DefaultValue = null;
      }

      // Only a bare "@name" is read as an attribute without XPath; "@a/b" or "x/@a" stays an
      // XPath.
      Match matchAttribute = Regex.Match(lessComments, @"\A\s*@(\w+)\s*\z");
      if (matchAttribute.Success) {
        AttributeName = matchAttribute.Groups[1].Value;
      } else {
        XPath = lessComments.Trim();
      }
    }

    public override NodeType NodeType {
      get { return NodeType.Insert; }
    }

    private string _XPath;

    public string XPath {
      get { return _XPath; }
      set {
        _XPath = value;
      }
    }

    private string _AttributeName;

    public string AttributeName {
      get { return _AttributeName; }
      set { _AttributeName = value; }
    }

    private string _DefaultValue;

    public string DefaultValue {
      get { return _DefaultValue; }
      set { _DefaultValue = value; }
    }

  }

}
