using System;
using System.Linq;

namespace FensaFen.Core {

  /// <summary>
  /// Default implementation of <see cref="IGrammarLibrary"/>, this class contains a set 
  /// of methods for grammatical manipulation of words in message strings. These functions 
  /// take into account a 
  /// variable number of parameters, and modify the string appropriately before the message is 
  /// displayed.
  /// </summary>
  public class GrammarLibrary : IGrammarLibrary {

    /// <summary>
    /// Default constructor.
    /// </summary>
    public GrammarLibrary() {
    }

    /// <summary>
    /// Pluralizes a string.
    /// </summary>
    /// <remarks>
    /// Usage : <code>{PLURAL(&lt;object to pluralize&gt;,&lt;quantity&gt;)}</code>
    /// <para>Examples:
    /// <code>
    /// {plural(nerd,0)} are in here! -&gt; "nerds are in here!"
    /// {plural(nerd,1)} is in here! -&gt; "nerd is in here!"
    /// {plural(nerd,42)} are in here! -&gt; "nerds are in here!"
    /// </code></para>
    /// </remarks>
    /// <param name="pParams"></param>
    /// <returns></returns>
    public virtual string Plural(string[] pParams) {
      CheckParameters(pParams, 2, "(object to pluralize, quantity)");
      string vToken = pParams[0];
      // Only the quantity decides. 1 and -1 keep the token singular; 0, 42 and non-numeric text
      // all pluralize.
      return IsPlural(pParams[1]) ? EnglishGrammarRules.Pluralize(vToken) : vToken;
    }

    /// <summary>
    /// Makes a noun possessive.
    /// </summary>
    /// <remarks>
    /// Usage : <code>{POSSESSIVE(&lt;subject to possesivize&gt;)}</code>
    /// <para>Examples:
    /// <code>
    /// {possessive(Sally)} apple -&gt; "Sally's apple"
    /// {possessive(boss)} desk -&gt; "boss' desk"
    /// </code></para>
    /// </remarks>
    /// <param name="pParams"></param>
    /// <returns></returns>
    public virtual string Possessive(string[] pParams) {
      CheckParameters(pParams, 1, "(subject to possesivize)");
      return EnglishGrammarRules.MakePossessive(pParams[0]);
    }

    /// <summary>
    /// Returns the indefinite article for a noun.
    /// </summary>
    /// <remarks>
    /// Usage : <code>{ARTICLE(&lt;object of article&gt;)}</code>
    /// <para>Examples:
    /// <code>
    /// Here is {article(element)} element! -&gt; "Here is an element!"
    /// I bought {article(book)} book! -&gt; "I bought a book!"
    /// </code></para>
    /// </remarks>
    /// <param name="pParams"></param>
    /// <returns></returns>
    public virtual string Article(string[] pParams) {
      CheckParameters(pParams, 1, "(object of article)");
      return EnglishGrammarRules.GetArticle(pParams[0]);
    }

    #region Helper methods

    /// <summary>
    /// Ensures the proper number of parameters are available.
    /// </summary>
    /// <param name="pParams"></param>
    /// <param name="pNumRequiredParams"></param>
    /// <param name="pUsage"></param>
    /// <exception cref="FensaFenException"/>
    protected static void CheckParameters(string[] pParams, int pNumRequiredParams, string pUsage) {
      // Only too few parameters are rejected; extra parameters are silently ignored.
      if (pParams.Length < pNumRequiredParams) {
        // The given parameters are echoed in the message so the bad call can be located.
        string vParamString = string.Join(", ", pParams);
        throw new FensaFenException("Invalid parameters for message function: {0}."
          + "Expected form was {1}.", vParamString, pUsage);
      }
    }

    /// <summary>
    /// Determines whether or not the number given is plural (ie, anything but one or minus one).
    /// </summary>
    /// <param name="pNumber"></param>
    /// <returns></returns>
    protected static bool IsPlural(string pNumber) {
      try {
        // int.Parse accepts leading and trailing whitespace, so " 1" from "nerd, 1" still counts
        // as singular.
        int vParsedInput = int.Parse(pNumber);
        // Math.Abs(int.MinValue) throws OverflowException, which the catch turns into plural.
        return (Math.Abs(vParsedInput) != 1);
      }
      catch (Exception) {
        // Any failure, including null, non-numeric text or out-of-range numbers, counts as plural.
        // For example, "many" pluralizes.
        return true;
      }
    }

    #endregion
  }
}
