using System.Text;

namespace FensaFen.Util {
  /// <summary>
  /// The classic string helpers the mapper calls; those FensaFen.Core holds in the same shape are
  /// handed on to it.
  /// </summary>
  internal static class StringFns {
    /// <summary>
    /// Makes a name a valid identifier: each character that cannot stand in one becomes '_', and a
    /// leading digit gets a '_' before it ("order no" gives "order_no", "1st" gives "_1st").
    /// </summary>
    public static string MakeValidIdentifier(string pName) {
      if (string.IsNullOrEmpty(pName)) return pName;
      StringBuilder lBuilder = new StringBuilder(pName.Length + 1);
      if (char.IsDigit(pName[0])) lBuilder.Append('_');
      foreach (char c in pName) {
        lBuilder.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
      }
      return lBuilder.ToString();
    }

    public static string PropertyNameToDisplayName(string pPropertyName) {
      return FensaFen.Core.StringFns.PropertyNameToDisplayName(pPropertyName);
    }
  }
}
