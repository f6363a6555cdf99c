using System.IO;
using System.Text;

namespace FensaFen.Core {
  public static class StreamFns {
    #region Transform streams

    /// <summary>
    /// Encoding.Unicode is UTF-16LE, and GetBytes writes no byte order mark, so readers must assume
    /// that encoding.
    /// </summary>
    public static MemoryStream ToStream(string pString) {
      // BOM - byte order mark = UTF-16LE on as an unsigned int16 is 0xFEFF - ie - see http://en.wikipedia.org/wiki/Byte_order_mark
      return new MemoryStream(Encoding.Unicode.GetBytes(pString), false);  // i.e. UTF-16LE  Little Endian Unicode
    }

    public static MemoryStream ToStream(byte[] pBytes) {
      return new MemoryStream(pBytes, false);
    }

    /// <summary>
    /// Disposing the reader also closes the stream passed in, so callers cannot use it afterwards.
    /// </summary>
    public static string ToString(Stream stream) {
      using (var sr = new StreamReader(stream)) {
        return sr.ReadToEnd();
      }
    }

    #endregion

  }
}
