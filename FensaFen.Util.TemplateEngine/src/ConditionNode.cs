/*
 * Defines the parse-tree nodes for conditional blocks, where an if node and its else-if nodes
 * share ConditionNode. The constructor removes {- -} comments from the instruction's argument,
 * trims it and keeps it as the XPath condition. The parser links each else-if to the preceding
 * condition through ElseIfNode instead of adding it to a container's Nodes. The formatter follows
 * that chain until a condition is true.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace FensaFen.Util.TemplateEngine {
  // NOTE: This BaseClass is shared by the IncludeIfNode and the IncludeElseIfNode.
  internal class ConditionNode : ContainerNode {
    public ConditionNode(string text) : base(text) {
      string lessComments = RemoveComment(Text);
      XPathCondition = lessComments.Trim();
    }

    /// <summary>
    /// Both if and else-if nodes accept only an end-include-if, because the open else-if is the
    /// current container when the closing node arrives.
    /// </summary>
    public override bool IsValidEndNode(TemplateNode node) {
      return (node.NodeType == NodeType.EndIncludeIf);
    }

    private ConditionNode _ElseIfNode;

    public ConditionNode ElseIfNode {
      get { return _ElseIfNode; }
      set {
        _ElseIfNode = value;
      }
    }

    private string _XPathCondition;

    public string XPathCondition {
      get { return _XPathCondition; }
      set { _XPathCondition = value; }
    }
  }

  [DebuggerDisplay("IncludeIfNode: {XPathCondition}")]
  internal class IncludeIfNode : ConditionNode {
    public IncludeIfNode(string text)
      : base(text) {
    }
    public override NodeType NodeType {
      get { return NodeType.IncludeIf; }
    }
  }

  [DebuggerDisplay("IncludeElseIfNode: {XPathCondition}")]
  internal class IncludeElseIfNode : ConditionNode {
    public IncludeElseIfNode(string text)
      : base(text) {
    }
    public override NodeType NodeType {
      get { return NodeType.IncludeElseIf; }
    }
  }

  internal class EndIncludeIfNode : InstructionNode, IEndNode {
    public System.Type ContainerNodeType {
      get { return typeof(IncludeIfNode); }
    }
    public override NodeType NodeType {
      get { return NodeType.EndIncludeIf; }
    }
  }


}
