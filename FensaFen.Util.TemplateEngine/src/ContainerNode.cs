/*
 * Base for nodes that own child nodes: the parser appends children to Nodes in template order and
 * follows ParentNode back out when an end node closes the container. The base IsValidEndNode
 * accepts nothing, so the untyped root container can never be closed by an end node.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;

namespace FensaFen.Util.TemplateEngine {
  internal class ContainerNode : InstructionNode {
    public ContainerNode(string text)
      : base(text) {
      Nodes = new List<TemplateNode>();
    }
    public virtual bool IsValidEndNode(TemplateNode node) {
      return false;
    }
    public override NodeType NodeType {
      get { return NodeType.None; }
    }

    private ContainerNode _ParentNode;

    public ContainerNode ParentNode {
      get { return _ParentNode; }
      set { _ParentNode = value; }
    }

    private List<TemplateNode> _Nodes;

    public List<TemplateNode> Nodes {
      get { return _Nodes; }
      set { _Nodes = value; }
    }

    public static T LastOrDefault<T>(List<T> source) where T : class {
      if (source == null) {
        throw new ArgumentNullException();
      }
      // Null for an empty list; used to show a container's last child in parse error messages.
      return (source.Count == 0) ? null : source[source.Count - 1];
    }

  }
}
