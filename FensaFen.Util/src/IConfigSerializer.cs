using System;
using System.IO;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// Reads and writes FensaFenConfig from a stream, a file, an assembly or an XML string, so each
  /// file format can supply its own implementation.
  /// </summary>
  internal interface IConfigSerializer {
    FensaFenConfig Deserialize(Stream pStream);
    FensaFenConfig Deserialize(String pFileName);
    FensaFenConfig Deserialize(Assembly pAssembly);
    FensaFenConfig DeserializeXml(string pXmlString);
    void Serialize(string pFileName, FensaFenConfig pConfig);

    /// <summary>
    /// Takes a directory and returns a file name, leaving the file naming to the format.
    /// </summary>
    String GetFileName(string pFileDir);
    string GetXmlString(FensaFenConfig pConfig);
  }

}
