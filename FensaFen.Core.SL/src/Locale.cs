using System;
using System.Globalization;
using System.Threading;

namespace FensaFen.Core {
  /// <summary>
  /// A CultureInfo that keeps a full dash-separated name, possibly deeper than .NET knows, plus a
  /// GMT offset. Only the first two parts select the base culture.
  /// </summary>
  public class Locale : CultureInfo {
    #region Class Members

    public const char DELIMITER = '-';

    public static readonly Locale Neutral;
    private string mFullName;

    private float mGmtOffset;

    #endregion

    #region Constructors

    public Locale() : this("", 0) {
    }

    public Locale(string pFullName) : this(pFullName, 0) {
    }

    public Locale(string pFullName, float pGmtOffset)
      : base(GetBaseCulture(pFullName)) {
      // A null name is stored as "", so FullName is never null.
      mFullName = pFullName != null ? pFullName : "";
      mGmtOffset = pGmtOffset;
    }

    #endregion

    #region Properties

    public string FullName {
      get { return mFullName; }
    }

    public float GmtOffset {
      get { return mGmtOffset; }
    }

    public override CultureInfo Parent {
      get {
        try {
          // Walks one level up the full name: "en-us-ma" gives "en-us". On an empty name, the
          // parent is again an empty-named Locale.
          return new Locale(ReduceName(FullName), GmtOffset);
        }
        catch (ArgumentException) {
          TraceFns.WriteLine(ReduceName(FullName) + " is not a valid locale.  Reducing to the neutral locale");
          return new Locale("", GmtOffset);
        }
      }
    }

    #endregion

    #region Overrides

    public override string ToString() {
      return FullName;
    }

    public override object GetFormat(Type pFormatType) {
      // Returning itself for string lets GrammarString.Format recover the Locale from the
      // provider.
      if (pFormatType.Equals(typeof(string)))
        return this;

      return base.GetFormat(pFormatType);
    }

    #endregion

    #region public static properties CurrentLocale
    public static Locale CurrentLocale {
      get {
        Locale vLocale;
        CultureInfo vThreadCultureInfo = Thread.CurrentThread.CurrentCulture;
        
        if (vThreadCultureInfo is Locale) {
          vLocale = (Locale)vThreadCultureInfo;
        }
        else {
          // The thread's culture is wrapped by name with a zero GMT offset.
          vLocale = new Locale(vThreadCultureInfo.Name);

          // Proper culture not set on the thread, so set the thread culture
          // based on the last culture info.
          try {
            // Once set, later calls take the Locale branch and return this instance. If setting
            // fails, a new Locale is built on every call.
            CurrentLocale = vLocale;
          }
          catch (Exception) {
            /* Ignore exception, leaving the thread culture unchanged */
          }
        }

        return vLocale;
      }
      set {
        Thread.CurrentThread.CurrentCulture = value;
      }
    }

    #endregion

    #region Locale Names

    /// <summary>
    /// Strip the last portion of a fully qualified locale name.
    /// The delimiter for each portion is a '-'.
    /// Example, pName="en-us-ma-springfield". 
    /// The returned value is "en-us-ma"
    /// </summary>
    /// <param name="pName"></param>
    /// <returns></returns>
    static string ReduceName(string pName) {
      return ReduceName(pName, '-');
    }

    /// <summary>
    /// Strips the last portion of a fully qualified locale name.
    /// </summary>
    /// <param name="pName">Fully qualified locale name, for example, <c>en-us-ma-springfield</c>.</param>
    /// <param name="pDelimiter">Delimiter between portions of the full name.</param>
    /// <returns></returns>
    static string ReduceName(string pName, char pDelimiter) {
      int vIdx = pName.LastIndexOf(pDelimiter);
      // Without a delimiter the whole name is stripped: "en" becomes "".
      if (vIdx < 0) vIdx = 0;

      return pName.Substring(0, vIdx);
    }

    static string GetBaseCulture(string pFullName) {
      string[] vLocales;
      if (pFullName == null) pFullName = "";

      vLocales = pFullName.Split('-');
      switch (vLocales.Length) {
        case 0:
          return "";
        case 1:
          return vLocales[0];
        default:
          // "en-us-ma-springfield" yields base culture "en-us". Split never returns an empty
          // array, so "" reaches case 1 and yields "".
          return vLocales[0] + '-' + vLocales[1];
      }
    }

    #endregion

    static Locale() {
      // Neutral has an empty name and zero offset.
      Neutral = new Locale();
    }
  }
}
