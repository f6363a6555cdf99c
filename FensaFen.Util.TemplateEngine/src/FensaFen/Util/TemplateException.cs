/*
 * Carries template parse and evaluation errors, optionally with DocWithErrorMsgs: the output
 * produced before the failure plus the appended error text, which the file-writing Format overload
 * saves before rethrowing.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.Util 
{

  [Serializable]
  public class TemplateException : Exception {
    public TemplateException () {
      // Only this constructor sets a placeholder; the other constructors, except the one taking
      // docWithErrorMsgs, leave the property null.
      DocWithErrorMsgs = "[Not set - TemplateFormatter failed during parse]";
    }
    public TemplateException (string message) : base(message) {
    }
    public TemplateException(string message, Exception e) : base(message, e) {
    }
    protected TemplateException (SerializationInfo info, StreamingContext context) : base(info, context){ }

    /// <summary>
    /// Ctor that includes the current state of the TemplateFormatter logic
    /// </summary>
    public TemplateException(string message, string docWithErrorMsgs) : base(message) {
      DocWithErrorMsgs = docWithErrorMsgs;
    }

    private string _DocWithErrorMsgs;

    public string DocWithErrorMsgs {
      get { return _DocWithErrorMsgs; }
      set { _DocWithErrorMsgs = value; }
    }
  }
}
