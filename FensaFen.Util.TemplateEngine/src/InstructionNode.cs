/*
 * Base for nodes built from <?name ...?> instructions, supplying {- -} comment stripping and the
 * rule for whitespace around an instruction alone on its line.
 */
using System;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

namespace FensaFen.Util.TemplateEngine {

  internal abstract class InstructionNode : TemplateNode {

    protected InstructionNode() : base(null) { }
    protected InstructionNode(string text) : base(text) { }

    private string _BegPad;

    public string BegPad {
      get { return _BegPad; }
      set { _BegPad = value; }
    }

    internal bool CalcStandalone(string endPad) {
      string begPad = (PrevTextNode == null) ? null : PrevTextNode.EndPad;
      // Standalone needs a whitespace-only line before the instruction (the previous text's
      // EndPad, which is "" right after a newline) and following text that starts with whitespace
      // then a newline; e.g. "a\n  <?insert x ?> b" has no such newline after it, so BegPad "  "
      // is kept and later emitted.
      bool isStandalone = (begPad != null) && (endPad != null);
      // if not standalone then begining blank space of line
      // belongs to next TextNode and doesn't go here
      if (!isStandalone) {
        BegPad = begPad;
      }
      return isStandalone;
    }

    private TextNode PrevTextNode {
      get {
        return PreviousNode as TextNode;
      }
    }

    protected string RemoveComment(string text) {
      return Regex.Replace(text, @"{-.*?-}", "");
    }

  }
}
