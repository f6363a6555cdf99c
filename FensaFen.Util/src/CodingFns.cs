/*
 * Encodes byte arrays to base-64 text and decodes them back, using the alphabet in EncodingTable
 * with '=' padding. Encoding walks the input three bytes at a time: GetOctets reads up to three
 * bytes, treating missing ones as zero, and ConvertOctets splits the 24 bits into four 6-bit table
 * indexes. Decoding reverses this, with GetSextets pulling four table values and ConvertSextets
 * rebuilding up to three bytes. DecodingTable is built once from EncodingTable, so both directions
 * use the same alphabet.
 */
using System;
using System.Text;
using System.Collections;

namespace FensaFen.Util {

	/// <summary>
	/// The CodingFns class defines a set of static methods that handle simple encoding
  /// and decoding of strings and byte collections.
	/// </summary>
	public sealed class CodingFns {

    // Padding character - "="
    private const char PaddingChar = '=';

    // Encoding table - "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"
    private const string EncodingTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    // Returned when a character is not found in the decoding table.
    private const byte NonBase64Char = 255;

    // Marks a missing decoded byte.
    private const int EOF = -1;

    /// <summary>
    /// Private so the class is used only through its static methods.
    /// </summary>
    private CodingFns() {
    }

    /// <summary>
    /// Encodes the specified byte array to a base-64 string.
    /// </summary>
    /// <param name="pBytes">Bytes to encode.</param>
    /// <returns>Encoded string.</returns>
    public static string EncodeBase64(byte[] pBytes) {
      // Each group of up to three bytes becomes four characters, e.g. 4 bytes give (4 + 2) / 3 * 4
      // = 8, which is the exact output length.
      var encodedLength = (pBytes.Length + 2) / 3 * 4;
      var result = new StringBuilder(encodedLength);

      var numBytes = pBytes.Length;
      for (var i = 0; i < numBytes; i += 3) {
        int x, y, z;
        GetOctets(i, pBytes, out x, out y, out z);

        int a, b, c, d;
        // For the bytes 77, 97, 110 this yields indexes 19, 22, 5, 46, which the table maps to
        // "TWFu".
        ConvertOctets(x, y, z, out a, out b, out c, out d);

        result.Append(EncodingTable[a]);
        result.Append(EncodingTable[b]);
        // A final group of one byte gets two '=' and a group of two bytes gets one, so the output
        // length stays a multiple of four.
        if ((i + 1) < numBytes) {
          result.Append(EncodingTable[c]);
        }
        else {
          result.Append(PaddingChar);
        }

        if ((i + 2) < numBytes) {
          result.Append(EncodingTable[d]);
        }
        else {
          result.Append(PaddingChar);
        }
      }

      return (result.ToString());
    }


    /// <summary>
    /// Decodes the specified base-64 string into a byte array.
    /// </summary>
    /// <param name="pChars">Characters to decode.</param>
    /// <returns>Decode byte array.</returns>
    public static byte[] DecodeBase64(string pChars) {
      if (pChars == null) throw new ArgumentNullException("pChars");

      var numChars = pChars.Length;
      var decodedLength = (numChars / 4) * 3;
      var result = new ArrayList(decodedLength);

      var i = 0;
      // The loop runs at least once, so an empty string makes one pass where every sextet reads as
      // padding, which yields no bytes and an empty array.
      do {
        int a, b, c, d;
        i = GetSextets(i, pChars, out a, out b, out c, out d);

        int x, y, z;
        ConvertSextets(a, b, c, d, out x, out y, out z);

        // EOF marks positions that came from padding or the end of input; for "TWE=" the fourth
        // sextet is missing, so only 77 and 97 are kept.
        if (x != EOF) {
          result.Add((byte)(x));
        }
        if (y != EOF) {
          result.Add((byte)(y));
        }
        if (z != EOF) {
          result.Add((byte)(z));
        }

      } while (i < numChars);

      return ((byte[])(result.ToArray(typeof(byte))));
    }


    //
    // Private methods
    //

    private static int GetOctets(int pIndex, byte[] pBytes, out int pX, out int pY, out int pZ) {
      var index = pIndex;
      pX = pY = pZ = 0;

      if (index < pBytes.Length) {
        pX = (int)pBytes[index++];
      }
      if (index < pBytes.Length) {
        pY = (int)pBytes[index++];
      }
      if (index < pBytes.Length) {
        pZ = (int)pBytes[index++];
      }

      return (index);
    }


    private static void ConvertOctets(int pX, int pY, int pZ, out int pA, out int pB, out int pC, out int pD) {
      pA = ((pX >> 2) & 0x3F);
      pB = (((pX << 4) & 0x3F) | ((pY >> 4) & 0x0F));
      pC = (((pY << 2) & 0x3F) | ((pZ >> 6) & 0x03));
      pD = (pZ & 0x3F);
    }


    private static int GetSextets(int pIndex, string pChars, out int pA, out int pB, out int pC, out int pD) {
      var index = pIndex;

      pA = GetSextet(ref index, pChars);
      pB = GetSextet(ref index, pChars);
      pC = GetSextet(ref index, pChars);
      pD = GetSextet(ref index, pChars);

      return (index);
    }


    private static int GetSextet(ref int pIndex, string pChars) {
      if (pChars == null) throw new ArgumentNullException("pChars");

      char c;
      int tableByte;
      do {
        // Past the end of the string the padding character is used instead, and since '=' is not
        // in the alphabet its table value is NonBase64Char; other characters outside the alphabet,
        // such as line breaks, are skipped by the loop.
        c = (pIndex >= pChars.Length) ? PaddingChar : pChars[pIndex++];
        tableByte = DecodingTable[c];
      } while (tableByte == NonBase64Char && c != PaddingChar);

      return (tableByte);
    }


    private static void ConvertSextets(int pA, int pB, int pC, int pD, out int pX, out int pY, out int pZ) {
      if (pA == NonBase64Char) {
        pX = EOF;
      }
      else {
        pX = ((pA << 2) | (pB >> 4));
      }

      if (pC == NonBase64Char) {
        pY = EOF;
      }
      else {
        pY = (((pB << 4) & 0xF0) | (pC >> 2));
      }

      if (pD == NonBase64Char) {
        pZ = EOF;
      }
      else {
        pZ = (((pC << 6) & 0xC0) | pD);
      }
    }


    private static byte[] CalcDecodingTable(string pEncodingTable) {
      if (pEncodingTable == null) throw new ArgumentNullException("pEncodingTable");

      // One entry per possible char value, so any input character can be used as an index; only
      // the 64 alphabet characters get their position, and all other entries stay NonBase64Char.
      var decTable = new byte[65536];
      for (var i = 0; i < decTable.Length; i++) {
        decTable[i] = NonBase64Char;
      }
      for (var i = 0; i < pEncodingTable.Length; i++) {
        var c = pEncodingTable[i];
        decTable[c] = (byte)i;
      }

      return (decTable);
    }

    // Decoding table.
    private static readonly byte[] DecodingTable = CalcDecodingTable(EncodingTable);
  }
}
