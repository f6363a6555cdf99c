using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace FensaFen.Core {

  /// <summary>
  /// Exposes a set of static methods that format a format string with computed parameters.
  /// </summary>
  public class GrammarString {
    #region fields

    private static readonly Regex mFnRegex;
    private static readonly Regex mFnNameRegex;
    private static readonly Regex mFnParamListRegex;

    private static IDictionary mMethodMap;
    private static IGrammarLibrary mLibrary;

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the current <see cref="IGrammarLibrary"/> used to format the message. The default is <see cref="GrammarLibrary"/>.
    /// </summary>
    public static IGrammarLibrary Library {
      get { return mLibrary; }
      // Cached MethodInfo objects belong to the previous library's type, so the cache must be
      // emptied when the library changes.
      set { mLibrary = value; mMethodMap.Clear(); }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Replaces the format item in a specified String with the String representation of a corresponding object in a specified array and resolves any computed parameters using an appropriate <see cref="IGrammarLibrary"/>. This version formats using the current locale.
    /// </summary>
    /// <param name="pFormat">A String containing zero or more format items.</param>
    /// <param name="pParams"> An Object array containing zero or more objects to format.</param>
    /// <returns></returns>
    public static string Format(string pFormat, params object[] pParams) {
      return Format(null, pFormat, pParams);
    }

    /// <summary>
    /// Replaces the format item in a specified String with the String representation of a corresponding object in a specified array and resolves any computed parameters using an appropriate <see cref="IGrammarLibrary"/>.
    /// </summary>
    /// <param name="pProvider">An object that supplies culture-specific formatting information for this string.</param>
    /// <param name="pFormat">A String containing zero or more format items.</param>
    /// <param name="pParams"> An Object array containing zero or more objects to format.</param>
    /// <returns></returns>
    public static string Format(IFormatProvider pProvider, string pFormat, params object[] pParams) {
      object vFormat;
      Locale vLocale = null;
      string vMessage = pFormat;

      if (pProvider == null) pProvider = Locale.CurrentLocale;

      vFormat = pProvider.GetFormat(typeof(string));
      if (vFormat is Locale) {
        vLocale = (Locale) vFormat;
      }

      // The order of these three steps matters. "{plural(nerd,{0})}" is first wrapped as
      // "{{plural(nerd,{0})}}". String.Format then fills only {0} and unescapes the outer braces,
      // giving "{plural(nerd,42)}". The function is resolved last, so it sees substituted
      // arguments.
      vMessage = mFnRegex.Replace(vMessage, new MatchEvaluator(EscapeComputedParameters));
      // vLocale stays null when the provider's string format is not a Locale; a null provider
      // makes String.Format use the current culture.
      vMessage = String.Format(vLocale, vMessage, pParams);
      vMessage = mFnRegex.Replace(vMessage, new MatchEvaluator(ResolveComputedParameters));
      return vMessage;
    }
    #endregion

    #region Private & Protected

    static GrammarString() {
      // mMethodMap must be created before Library is assigned, because the Library setter clears
      // it.
      mMethodMap = new Dictionary<string, MethodInfo>();
      // The function name may not start with a digit, so plain "{0}" placeholders never match.
      // Parameters may contain nested "{...}" placeholders but no bare braces.
      mFnRegex = new Regex(@"(\{)(\D\w*?)(\()((\{.*?\})|([^\{\},])|(,))*?(\))(\})");
      mFnNameRegex = new Regex(@"(?<=(\{))(\D\w*?)(?=(\())");
      mFnParamListRegex = new Regex(@"(?<=(\())((\{.*?\})|([^\{\},])|(,))*?(?=(\)))");
      Library = new GrammarLibrary();
    }
    
    /// <summary>
    /// Escapes a computed parameter string so that it can be treated as a simple parameter.
    /// </summary>
    /// <param name="pMatch"></param>
    /// <returns>Escaped computed parameters</returns>
    private static string EscapeComputedParameters(Match pMatch) {
      return "{" + pMatch + "}";
    }

    /// <summary>
    /// Transforms a computed parameter string, given by a regular expression matched as <see cref="MatchEvaluator"/> into a computed message that includes grammar.
    /// </summary>
    /// <param name="pMatch"></param>
    /// <returns></returns>
    /// <exception cref="FensaFenException"/>
    private static string ResolveComputedParameters(Match pMatch) {
      string vFnName, vParams, vMessage;
      string[] vArgs;
      MethodInfo vLibraryMethod;

      vFnName = mFnNameRegex.Match(pMatch.Value).Value;
      vParams = mFnParamListRegex.Match(pMatch.Value).Value;

      // Arguments are split on every comma and not trimmed. A substituted value containing a comma
      // therefore becomes several arguments.
      vArgs = vParams.Split(',');

      if (vFnName.Length == 0)
        throw new FensaFenException("Function name not found in '{0}'", pMatch.Value);

      // The IDictionary indexer returns null for a missing key instead of throwing. Keys are
      // cached exactly as written, so "plural" and "PLURAL" get separate entries.
      vLibraryMethod = (MethodInfo) mMethodMap[vFnName];

      if (vLibraryMethod == null) {
        BindingFlags vFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public;
        // Lookup ignores case, so "{PLURAL(...)}" finds Plural. Overloaded names make GetMethod
        // throw AmbiguousMatchException.
        vLibraryMethod = mLibrary.GetType().GetMethod(vFnName, vFlags);
        if (vLibraryMethod == null)
          throw new FensaFenException("Method '{0}' not found in the GrammarLibrary", vFnName);

        mMethodMap[vFnName] = vLibraryMethod;
      }

      try {
        // The arguments are passed as one string[] argument, so library methods must take a single
        // string[] and return string. Any failure, including one thrown inside the method, is
        // reported as a signature error.
        vMessage = (string) vLibraryMethod.Invoke(mLibrary, new object[] { vArgs });
        return vMessage;
      }
      catch (Exception e) {
        throw new FensaFenException(
          string.Format(
            CultureInfo.InvariantCulture,
            "Incorrect method signature for '{0}' in GrammarLibrary: {1}",
            vFnName,
            e.Message),
          e);
      }

    }

    #endregion
  }

}
