using System;
using System.Text.RegularExpressions;

namespace FensaFen.Util {
  /// <summary>
  /// Formats a composite format string whose computed parameters, e.g. "{plural(character,{0})}",
  /// are resolved after the ordinary format items inside them are filled in.
  /// </summary>
  public static class GrammarString {

    public static string Format(string pFormat, params object[] pParams) {
      return Format(null, pFormat, pParams);
    }

    public static string Format(IFormatProvider pProvider, string pFormat, params object[] pParams) {
      string text = msFunctionRegex.Replace(pFormat, match => {
        string[] args = string.Format(pProvider, match.Groups[2].Value, pParams).Split(',');
        for (int i = 0; i < args.Length; i++) args[i] = args[i].Trim();
        return Escape(Apply(match.Groups[1].Value, args));
      });
      return string.Format(pProvider, text, pParams);
    }

    private static string Apply(string pFunction, string[] pArgs) {
      switch (pFunction.ToLowerInvariant()) {
        case "plural":
          if (pArgs.Length != 2) throw new FensaFenException("Invalid parameters for message function: plural(object to pluralize, quantity).");
          return IsPlural(pArgs[1]) ? Pluralize(pArgs[0]) : pArgs[0];
        default:
          throw new FensaFenException("Method '" + pFunction + "' not found in the GrammarLibrary");
      }
    }

    private static bool IsPlural(string pQuantity) {
      double quantity;
      return !double.TryParse(pQuantity, out quantity) || quantity != 1;
    }

    private static string Pluralize(string pWord) {
      if (pWord.Length == 0) return pWord;
      string lower = pWord.ToLowerInvariant();
      if (lower.EndsWith("y") && lower.Length > 1 && "aeiou".IndexOf(lower[lower.Length - 2]) < 0)
        return pWord.Substring(0, pWord.Length - 1) + "ies";
      if (lower.EndsWith("s") || lower.EndsWith("x") || lower.EndsWith("z") || lower.EndsWith("ch") || lower.EndsWith("sh"))
        return pWord + "es";
      return pWord + "s";
    }

    private static string Escape(string pText) {
      return pText.Replace("{", "{{").Replace("}", "}}");
    }

    private static readonly Regex msFunctionRegex = new Regex(@"\{(\w+)\(((?:[^(){}]|\{\d+\})*)\)\}", RegexOptions.Compiled);
  }
}
