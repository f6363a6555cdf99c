/*
 * Turns identifiers into display text and converts byte arrays to and from lowercase hex strings.
 * PropertyNameToDisplayName first runs CamelCase to drop separators and capitalize word starts,
 * then inserts spaces, so "first_name" becomes "FirstName" and then "First Name".
 */
using System;
using System.Linq;
using System.Text;

namespace FensaFen.Core {
  public static class StringFns {

    public static string ProperCase(string pName) {
      if (string.IsNullOrEmpty(pName))
        return "";
      return pName.Substring(0, 1).ToUpper() + pName.Substring(1);
    }

    public static string CamelCase(string pName) {
      if (string.IsNullOrEmpty(pName))
        return "";
      bool noLowerCase = NoLowerCase(pName);
      StringBuilder capitalizedPhrase = new StringBuilder();
      if (!IsSeparatorChar(pName[0]))
        capitalizedPhrase.Append(Char.ToUpper(pName[0]));
      for (int i = 1; i < pName.Length; i++) {
        if (!IsSeparatorChar(pName[i])) {
          if (IsSeparatorChar(pName[i - 1])) {
            capitalizedPhrase.Append(Char.ToUpper(pName[i]));
          } else {
            // With no lowercase letters in the input, letters inside a word are lowered, so
            // "ORDER_ID" gives "OrderId"; otherwise casing such as "someURL" is kept as "SomeURL".
            if (noLowerCase) {
              capitalizedPhrase.Append(Char.ToLower(pName[i]));
            } else {
              capitalizedPhrase.Append(pName[i]);
            }
          }
        }
      }
      return capitalizedPhrase.ToString();
    }

    public static string PropertyNameToDisplayName(string pPropertyName) {
      var tempStringBuilder = new StringBuilder();
      if (string.IsNullOrEmpty(pPropertyName))
        return "";
      pPropertyName = CamelCase(pPropertyName);
      // Stops one short so that i + 1 stays in range; the last character is appended after the
      // loop.
      for (int i = 0; i < pPropertyName.Length - 1; i++) {
        tempStringBuilder.Append(pPropertyName[i]);
        if (Char.IsLower(pPropertyName[i]) && Char.IsUpper(pPropertyName[i + 1])) {
          tempStringBuilder.Append(' ');
        }
      }
      tempStringBuilder.Append(pPropertyName[pPropertyName.Length - 1]);
      return tempStringBuilder.ToString();
    }

    public static string ByteArrayToString(byte[] byteArray) {
      // Each byte becomes two lowercase digits, for example 10 gives "0a", so StringToByteArray
      // can read the text back in pairs.
      return byteArray.Select(b => b.ToString("x2")).ToAggregateString("");
    }

    public static byte[] StringToByteArray(string text) {
      byte[] bytes = new byte[text.Length / 2];
      int index = 0;
      for (int i = 0; i < text.Length; i++, i++) {
        index = i / 2;
        string temp = text.Substring(i, 2);
        var byt = byte.Parse(temp, System.Globalization.NumberStyles.HexNumber);
        bytes[index] = byt;
      }
      return bytes;
    }

    private static bool NoLowerCase(string text) {
      foreach (var chr in text) {
        if (Char.IsLower(chr))
          return false;
      }
      return true;
    }

    private static bool IsSeparatorChar(char c) {
      return (!Char.IsLetterOrDigit(c));
    }

  }
}
