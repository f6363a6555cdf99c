/*
 * Holds literal text between instructions and moves the whitespace around an instruction, so that
 * one alone on its line leaves no blank line behind. The parser calls Reduce once, after setting
 * PreviousNode. ReduceEnd must run first, so that EndPad comes from the original last line before
 * ReduceBeginning may drop the first line.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace FensaFen.Util.TemplateEngine
{
  [DebuggerDisplay("TextNode: {Text}")]
  internal class TextNode : TemplateNode
  {
    public TextNode( string text ) : base( text )
    {
    }

    public void Reduce()
    {
      Output = Text;
      ReduceEnd();
      ReduceBeginning();
    }

    private InstructionNode PrevInstructionNode
    {
      get { return PreviousNode as InstructionNode; }
    }
    public override NodeType NodeType
    {
      get { return NodeType.Text; }
    }

    private string _Output;

    public string Output
    {
      get { return _Output; }
      set { _Output = value; }
    }

    public bool IsEmpty
    {
      get { return String.IsNullOrEmpty(Output); }
    }

    public void ReduceEnd()
    {
      string text = Output;
      int pos = text.LastIndexOf("\n");
      if (pos == -1) return;
      // E.g. "abc\n  " gives EndPad "  " and Output "abc\n"; text ending in a newline gives EndPad
      // "", which still counts as a whitespace-only line.
      if (text.Substring(pos).Trim().Length == 0)
      {
        EndPad = text.Substring(pos + 1);
        Output = text.Substring(0, pos + 1);
      }
    }

    private string _EndPad;

    public string EndPad
    {
      get { return _EndPad; }
      set { _EndPad = value; }
    }

    public void ReduceBeginning()
    {
      string text = Output;
      int pos = text.IndexOf("\n");
      if (pos != -1 && text.Substring(0, pos).Trim().Length == 0)
      {
        string begPad = text.Substring(0, pos + 1);
        // E.g. "  \nxyz" after a standalone instruction becomes "xyz"; if the instruction is not
        // standalone, the leading line stays in Output.
        if (CalcStandaloneOnPrevInstructionNode(begPad))
        {
          Output = text.Substring(pos + 1);
        }
      }
      else
      {
        CalcStandaloneOnPrevInstructionNode(null);
      }
    }

    /// <summary>
    /// Caclulates whether prev InstructionNode is standalone.
    /// </summary>
    private bool CalcStandaloneOnPrevInstructionNode(string begPad)
    {
      return (PrevInstructionNode != null) && PrevInstructionNode.CalcStandalone(begPad);
    }
  }
}
