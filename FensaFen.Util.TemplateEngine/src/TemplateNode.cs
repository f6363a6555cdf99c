using System;
using System.CodeDom.Compiler;

namespace FensaFen.Util.TemplateEngine {
  /// <summary>
  /// None is used only by the root container. ProcessNode throws on None, end nodes and
  /// IncludeElseIf, which parsing never puts into Nodes.
  /// </summary>
  internal enum NodeType { None, Text, Insert, IncludeIf, IncludeElseIf, EndIncludeIf, ForEach, EndForEach }

  // This is the dumb baseclass of all nodes.
  // They are extended by TextNode, InstructionNode, and ContainerNode
  // TextNode is a node which contains just text - no xml instructions.
  // InstructionNode contains more abstraction - it can be an InsertNode, an IncludeIf, and EndIncludeIf, or a ForEach, and EndForEach
  // ContainerNode is an InstructionNode, but is one that can contain other nodes - ie other TextNodes, or InsertNodes, etc.
  internal abstract class TemplateNode {

    // join automatically creates nodes for the pieces in between that 
    // match the regex. We can do this join because every InstructionNode
    // starts off with <?
    protected TemplateNode() { }
    protected TemplateNode(string text) {
      Text = text;
    }

    private string _Text;

    public string Text {
      get { return _Text; }
      set { _Text = value; }
    }

    public static TemplateNode BuildNode(string text) {
      // Split keeps instructions as separate pieces, so only a whole piece wrapped in <? ?> is an
      // instruction; everything else is literal text.
      if (text.StartsWith("<?") && text.EndsWith("?>")) {
        return BuildInstructionNode(text);
      } else {
        return new TextNode(text);
      }
    }

    public abstract NodeType NodeType { get; }

    private TemplateNode _PreviousNode;

    public TemplateNode PreviousNode {
      get { return _PreviousNode; }
      set { _PreviousNode = value; }
    }

    private static TemplateNode BuildInstructionNode(string instructionText) {
      // The operation runs from index 2 to the first space. For example, "<?insert a/b ?>" gives
      // operation "insert" and context "a/b " (the node classes trim it). A tab or newline after
      // the name instead of a space throws here.
      int pos1 = instructionText.IndexOf(' ', 2);
      if (pos1 == -1) {
        throw new Exception(String.Format("Unable to construct node for '{0}'", instructionText));
      }

      // get rid of <? and ?>
      int last = instructionText.Length;
      string operation = instructionText.Substring(2, pos1 - 2).ToLower();
      string context = instructionText.Substring(pos1 + 1, last - 2 - (pos1 + 1));

      if (operation == "insert") {
        return new InsertNode(context);
      } else if (operation == "includeif") {
        return new IncludeIfNode(context);
      } else if (operation == "includeelseif") {
        return new IncludeElseIfNode(context);
      } else if (operation == "endincludeif") {
        return new EndIncludeIfNode();
      } else if (operation == "foreach") {
        return new ForEachNode(context);
      } else if (operation == "endforeach") {
        return new EndForEachNode();
      } else {
        throw new Exception(String.Format("Unknown instruction - inst: '{0}' context: {1}", operation, context));
      }
    }
  }
}
