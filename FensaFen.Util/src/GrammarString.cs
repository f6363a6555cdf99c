using System;

namespace FensaFen.Util {
  /// <summary>
  /// Formats a composite format string with computed parameters, e.g. "{plural(character,{0})}".
  /// The classic callers' name for FensaFen.Core's GrammarString, which does the work.
  /// </summary>
  public static class GrammarString {

    public static string Format(string pFormat, params object[] pParams) {
      return FensaFen.Core.GrammarString.Format(pFormat, pParams);
    }

    public static string Format(IFormatProvider pProvider, string pFormat, params object[] pParams) {
      return FensaFen.Core.GrammarString.Format(pProvider, pFormat, pParams);
    }
  }
}
