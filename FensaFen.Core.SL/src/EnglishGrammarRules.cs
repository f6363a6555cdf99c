namespace FensaFen.Core {

  /// <summary>
  /// Pluralize or singularize words. See <see cref="GrammarString"/> for usage.
  /// </summary>
  /// <remarks>
  /// Because all the functions are static, there is no public constructor, nor instance properties.
  /// </remarks>
  public class EnglishGrammarRules {
    #region Wrapped Static Methods
    /// <summary>
    /// Transforms a singluar noun into its plural form.  Default behavior is to append an 's'.
    /// </summary>
    /// <remarks>
    /// Examples:
    /// <code>
    /// Pluralize("nerd") = nerds
    /// Pluralize("jeans") = jeans
    /// Pluralize("dynamite") = dynamites
    /// Pluralize("policy") = policies
    /// </code>
    /// </remarks>
    /// <param name="pSingular"></param>
    /// <returns></returns>
    public static string Pluralize(string pSingular) {
      return Instance.PluralizeImpl(pSingular);
    }

    /// <summary>
    /// Converts a plural noun to its singular form.
    /// </summary>
    /// <remarks>
    /// Examples:
    /// <code>
    /// Singularize("nerds") = nerd
    /// Singularize("jeans") = jean
    /// Singularize("dynamite") = dynamite
    /// Singularize("policies") = policy
    /// </code>
    /// </remarks>
    /// <param name="pPlural"></param>
    /// <returns></returns>
    public static string Singularize(string pPlural) {
      return Instance.SingularizeImpl(pPlural);
    }

    /// <summary>
    /// Makes a noun possessive.
    /// </summary>
    /// <param name="pSubject">Noun being made possessive</param>
    /// <returns>Possessive form of the subject</returns>
    public static string MakePossessive(string pSubject) {
      return Instance.MakePossessiveImpl(pSubject);
    }

    /// <summary>
    /// Returns the indefinite article for the given subject: a or an.
    /// </summary>
    /// <remarks>
    /// Examples:
    /// <code>
    /// GetArticle("book") = a
    /// GetArticle("element") = an
    /// </code>
    /// </remarks>
    /// <param name="pSubject"></param>
    /// <returns></returns>
    public static string GetArticle(string pSubject) {
      return Instance.GetArticleImpl(pSubject);
    }
    #endregion

    private EnglishGrammarRules() { }

    #pragma warning disable 1591

    /// <summary>
    /// Every static wrapper dispatches through this single instance, so replacing it changes all
    /// static calls at once.
    /// </summary>
    protected static EnglishGrammarRules Instance {
      get { return msInstance; }
      set { msInstance = value; }
    }

    protected virtual string PluralizeImpl(string pSingular) {
      // Order matters: "ss" must be tested before "s", or "boss" would come back unchanged instead
      // of "bosses".
      if (pSingular.EndsWith("ss")) return ReplaceSuffix(pSingular, 0, "es");
      if (pSingular.EndsWith("s")) return pSingular;
      // "policy" loses one character and gains "ies": "polic" + "ies" = "policies".
      if (pSingular.EndsWith("y")) return ReplaceSuffix(pSingular, 1, "ies");
      // Two characters are dropped: "index" becomes "ind" + "ices" = "indices".
      if (pSingular.EndsWith("ex") || pSingular.EndsWith("ix")) return ReplaceSuffix(pSingular, 2, "ices");
      return ReplaceSuffix(pSingular, 0, "s");
    }

    protected virtual string SingularizeImpl(string pPlural) {
      // A word ending in "ss" is taken as already singular, so "boss" is not cut to "bos".
      if (pPlural.EndsWith("ss")) return pPlural;
      // "ies" is tested before "s" so "policies" gives "policy" rather than "policie".
      if (pPlural.EndsWith("ies")) return ReplaceSuffix(pPlural, 3, "y");
      if (pPlural.EndsWith("s")) return ReplaceSuffix(pPlural, 1, "");
      return pPlural;
    }

    protected virtual string MakePossessiveImpl(string pSubject) {
      string vSuffix;
      // A null subject throws NullReferenceException here, as in the other rule methods.
      if (pSubject.EndsWith("s")) {
        vSuffix = "'";
      }
      else {
        vSuffix = "'s";
      }
      return pSubject + vSuffix;
    }

    protected virtual string GetArticleImpl(string pSubject) {
      return StartsWithChar(pSubject, "aeiuo") ? "an" : "a";
    }

    protected static bool StartsWithChar(string pToken, string pChars) {
      foreach (char c in pChars) {
        // pToken must be non-empty, since indexing an empty string throws
        // IndexOutOfRangeException. The match is case-sensitive, so only lowercase vowels give
        // "an".
        if (pToken[0] == c) return true;
      }
      return false;
    }

    protected static string ReplaceSuffix(string pValue, int pCharsToTruncate, string pSuffix) {
      // pCharsToTruncate must not exceed the string length, or Substring throws
      // ArgumentOutOfRangeException.
      return pValue.Substring(0, pValue.Length - pCharsToTruncate) + pSuffix;
    }

    private static EnglishGrammarRules msInstance = new EnglishGrammarRules();

    #pragma warning restore 1591

  }
}
