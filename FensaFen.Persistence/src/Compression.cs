using System;
using System.Collections.Generic;

using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.IO;

using System.IO.Compression;

using log4net;
using Garvinex.Cache;
using System.Reflection;

namespace FensaFen.Persistence
{
  public static class Compression
  {
    #region Private Static Fields

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion

    /// <summary>
    /// Compresses the given stream using Zlib/Deflate and 
    /// returns a newly created stream containing the compressed data
    /// </summary>
    /// <param name="pDataStream"></param>
    /// <returns></returns>
    public static Stream Compress(Stream pDataStream)
    {
      MemoryStream memoryStream = new MemoryStream();

      byte[] dataBytes = GetBytes(pDataStream);

      // Disposing the deflate stream flushes its last block and also closes memoryStream. ToArray
      // in GetBytes still works on a closed MemoryStream.
      using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress))
      {
        deflateStream.Write(dataBytes, 0, dataBytes.Length);
      }

      //# 46137 contains the entire class tree of cached entities, and it gets compressed...and 
      //some cached entities reference that tree too....the result is a corrupt stream....
      return new MemoryStream(GetBytes(memoryStream));
    }

    /// <summary>
    /// Decompresses the given stream using Zlib/Deflate and 
    /// returns a newly created stream containing the decompressed data
    /// </summary>
    /// <param name="pCompressedDataStream"></param>
    /// <returns></returns>
    public static Stream Decompress(Stream pCompressedDataStream)
    {
      MemoryStream memoryStream = new MemoryStream();

      byte[] buffer = new byte[1024];

      // Disposing the deflate stream also closes the caller's compressed stream.
      using (DeflateStream deflateStream = new DeflateStream(pCompressedDataStream, CompressionMode.Decompress))
      {
        while (true)
        {
          int readCount = deflateStream.Read(buffer, 0, buffer.Length);
          // A read of zero marks the end of the decompressed data.
          if (readCount > 0)
          {
            memoryStream.Write(buffer, 0, readCount);
          }
          else
          {
            break;
          }
        }
      }

      //# 46137
      return new MemoryStream(GetBytes(memoryStream));
    }

    private static byte[] GetBytes(Stream pStream)
    {
      // ToArray copies the whole content regardless of the stream's position.
      MemoryStream stm = pStream as MemoryStream;
      if (stm != null) return stm.ToArray();

      try
      {
        var b = new byte[pStream.Length - pStream.Position];
        // A single Read may return fewer bytes than asked, so read until the rest is in.
        int total = 0;
        while (total < b.Length)
        {
          int read = pStream.Read(b, total, b.Length - total);
          if (read <= 0)
            break;
          total += read;
        }
        if (total < b.Length)
          Array.Resize(ref b, total);

        return b;
      }
      catch (Exception ex)
      {
        // This is reached when Length or Read is unsupported, as on a non-seekable stream. The
        // rest is then read one byte at a time until -1.
        Log.Warn(ex);
        List<Byte> bytes = new List<Byte>();
        while (true)
        {
          int b = pStream.ReadByte();
          if (b == -1)
            break;
          bytes.Add((Byte)b);
        }
        return bytes.ToArray();
      }
    }
  }
}
