using System;
using System.Collections.Generic;
using System.Text;

namespace FensaFen.Core {

  /// <summary>
  /// Class that provides functions useful for encoding other data into text, especially using Base 64.
  /// </summary>
  public sealed class CodingFns {
    private CodingFns() {
    }
      

    /// <summary>
    /// Encode an array of bytes into a Base 64 string.
    /// </summary>
    /// <param name="bytes">Bytes to be encoded.</param>
    /// <returns>Base 64 string that represents the bytes argument.</returns>
    public static String EncodeBase64(byte[] bytes) {
      const Int32 octetLength = 3;
      const Int32 sextetLength = 4;
  
      // Capacity is the padded output length. For example, 4 bytes round up to 2 groups, giving 8
      // chars.
      StringBuilder sb = new StringBuilder(((bytes.Length + octetLength - 1) / octetLength) * sextetLength);
  
      Int32 length = bytes.Length;
  
      // Encode triple-octets as sequences of 4 sextets each.
      // An octet is a byte as an unsigned integer.
      // A sextet is a six bit unsigned integer represented as a character.
      for ( Int32 i = 0; i < length; i += octetLength ) {
        Int32 x, y, z;
        Int32 a, b, c, d;
    
        GetOctets(i, bytes, out x, out y, out z);
    
        ConvertOctets(x, y, z, out a, out b, out c, out d);
    
        sb.Append(EncodingTable[a]);
        sb.Append(EncodingTable[b]);
        
        // In the last group, missing input bytes become '='. For example, one remaining byte gives
        // "xx==" and two give "xxx=".
        if ( i+1 < length ) {
          sb.Append(EncodingTable[c]);
        } else {
          // pad last sextet if necessary
          sb.Append(PaddingChar);
        }

        if ( i+2 < length ) {
          sb.Append(EncodingTable[d]);
        } else {
          // pad last sextet if necessary
          sb.Append(PaddingChar);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Decode a Base 64 string back into the raw bytes that it represents.
    /// </summary>
    /// <param name="chars">String to be decode.</param>
    /// <returns>Raw data represented by the base64 string.</returns>
    public static byte[] DecodeBase64(string chars) {
      if ( chars == null ) {
        throw new ArgumentNullException("chars");
      }
      const int octetLength = 3;
      const int sextetLength = 4;
      int index;
      
      // Decode sequences of 4 sextets into triple-octets.
      // An octet is a byte as an unsigned integer.
      // A sextet is a six bit unsigned integer represented as a character.
      int length = chars.Length;

      // Decoding scans groups of four valid sextets, skipping characters outside the alphabet.
      // Each '=' or the end of input yields NonBase64Char, which drops the matching output byte.
      // An empty string still runs the loop once and returns an empty array.
      List<Byte> octets = new List<Byte>(length / sextetLength * octetLength);

      index = 0;
      do {
        int x, y, z;
        int a, b, c, d;
        
        index = GetSextets(index, chars, out a, out b, out c, out d);

        ConvertSextets(a , b, c, d, out x, out y, out z);

        if ( x != EOF ) {
          octets.Add((Byte) x);
        }
        if ( y != EOF ) {
          octets.Add((Byte) y);
        }
        if ( z != EOF ) {
          octets.Add((Byte) z);
        }
      } while ( index < length );
      return octets.ToArray();
    }

    private static int GetOctets(int pIndex, byte[] pBytes, out int pX, out int pY, out int pZ) {
      // Read up to 3 octets starting at pIndex; missing octets are 0.
      // Returns the index after the last octet read.
      // MAY CHANGE pX, pY, and pZ.
      int index = pIndex;
      pX = pY = pZ = 0;
      if ( index < pBytes.Length ) {
        pX = pBytes[index++];
      }
      if ( index < pBytes.Length ) {
        pY = pBytes[index++];
      }
      if ( index < pBytes.Length ) {
        pZ = pBytes[index++];
      }
      return index;
    }

    private static void ConvertOctets(int pX, int pY, int pZ, out int pA, out int pB, out int pC, out int pD) {
      // Convert 3 octets into 4 sextets.  Final sextet may contain PaddingChar to complete cycle.
      // MAY CHANGE pA, pB, pC and pD.
      pA = (pX >> 2) & 0x3F;
      // The shift moves the low 2 bits of pX into the top of the 6-bit value, and the low nibble
      // of the mask keeps them. For example, pX=0x4D and pY=0x61 give pB=0x16.
      pB = ((pX << 4) & 0x3F) | ((pY >> 4) & 0x0F);
      pC = ((pY << 2) & 0x3F) | ((pZ >> 6) & 0x03);
      pD = pZ & 0x3F;
    }

    private static int GetSextets(int pIndex, string pChars, out int pA, out int pB, out int pC, out int pD) {
      // Find valid sextets and convert them to integer values to fit triple-octet form.
      // MAY CHANGE pIndex.
      // MAY CHANGE pA, pB. pC and pD.
      pA = GetSextet(ref pIndex, pChars);
      pB = GetSextet(ref pIndex, pChars);
      pC = GetSextet(ref pIndex, pChars);
      pD = GetSextet(ref pIndex, pChars);
      return pIndex;
    }

    private static int GetSextet(ref int pIndex, string pChars) {
      if ( pChars == null ) {
        throw new ArgumentNullException("pChars");
      }
     
      // Look for next valid sextet.  May not be contiguous in pChars.
      // MAY CHANGE pIndex.
      int sextet;
      char c;
      do {
        if ( pIndex < pChars.Length ) {
          c = pChars[pIndex++];
        } else {
          c = PaddingChar;
        }
        // The table spans all 0x10000 char values, so any char indexes it without a range check.
        sextet = DecodingTable[c];
      } while ( (sextet == NonBase64Char) && (c != PaddingChar) );
      return sextet;
    }
    
    private static void ConvertSextets(int pA, int pB, int pC, int pD, out int pX, out int pY, out int pZ) {
      // Convert 4 sextets into 3 octets.  EOF indicated by -1.
      // MAY CHANGE pX, pY and pZ.
      if ( pA == NonBase64Char ) {
        pX = EOF;
      } else {
        // pB's upper bits carry over into pX here. When pB is NonBase64Char (0xFF), its bits still
        // enter pX, since only pA is tested.
        pX = (pA << 2) | (pB >> 4);
      }

      if ( pC == NonBase64Char ) {
        pY = EOF;
      } else {
        pY = ((pB << 4) & 0xF0) | ((pC >> 2) & 0x0F);
      }
      
      if ( pD == NonBase64Char ) {
        pZ = EOF;
      } else {
        pZ = ((pC << 6) & 0xC0) | (pD & 0x3F);
      }
    }

    private static byte[] CalcDecodingTable(string pEncodingTable) {
      if ( pEncodingTable == null ) {
        throw new ArgumentNullException("pEncodingTable");
      }

      byte[] decodingTable = new byte[0x10000];

      // Unused sextets have value NonBase64Char
      for ( int i = 0; i < decodingTable.Length; i++ ) {
        decodingTable[i] = NonBase64Char;
      }

      // Value for encoding table character holds 6 bit index value used to lookup the character.
      // Ex. "B" is stored in encoding table at offset 1 so encoding value for "B" = 1.
      // Ex. "P" is stored in encoding table at offset 15 so encoding value for "P" = 15.
      // Encoding value is stored in decoding table in sextet position of the character it represents.      
      // The decoding table is built in such a way that the encoding table is easily used to
      // both encode and decode between base64 characters and raw bytes.
      // PaddingChar is always a stored as a terminator and has no valid internal 
      // computational value that it converts to.
      for ( int i = 0; i < pEncodingTable.Length; i++ ) {
        char c = pEncodingTable[i];
        // '=' is not in the encoding table, so it keeps NonBase64Char, which is how padding ends a
        // group.
        decodingTable[c] = (byte) i;
      }

      return decodingTable;
    }

    private const char PaddingChar = '=';

    private const string EncodingTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

    // Decoding table used to find valid sextets in the input string and convert them to valid integer values.
    // NonBase64Char == unused sextet
    private static readonly byte[] DecodingTable = CalcDecodingTable(EncodingTable);

    // Marks a character that is not part of the Base 64 alphabet.
    private const byte NonBase64Char = 0xFF;

    // Sentinel used to indicate EOF of input string.
    private const int EOF = -1;    
  }
}
