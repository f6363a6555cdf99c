using System.IO;
using System.Text;

namespace FensaFen.Util {
  /// <summary>
  /// The classic file helpers the mapper calls; those FensaFen.Core holds in the same shape are
  /// handed on to it.
  /// </summary>
  internal static class FileFns {
    public static string ReadTextFile(string pFileName) {
      // Detects a byte order mark; without one the file is read as UTF-8.
      return File.ReadAllText(pFileName, Encoding.UTF8);
    }

    public static void WriteTextFile(string pFileName, string pContents) {
      FensaFen.Core.FileFns.WriteTextFile(pFileName, pContents);
    }

    public static void WriteTextFile(string pFileName, string pContents, Encoding pEncoding) {
      FensaFen.Core.FileFns.WriteTextFile(pFileName, pContents, pEncoding);
    }

    public static string RenameFileWithCurrentTimestamp(string pFileName, bool pThrowOnNotFound) {
      return FensaFen.Core.FileFns.RenameFileWithCurrentTimestamp(pFileName, pThrowOnNotFound);
    }
  }
}
