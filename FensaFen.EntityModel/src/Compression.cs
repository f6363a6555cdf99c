using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Static class for compressing and decompressing entity change lists.
  /// </summary>
  public static class Compression {
    /// <summary>
    /// Compress a stream.
    /// </summary>
    /// <param name="pDataStream"></param>
    /// <returns></returns>
    public static Stream Compress(Stream pDataStream) {
      MemoryStream outStream = new MemoryStream();
      byte[] compressedData;
      byte[] inputData = GetBytes(pDataStream);
      // Disposing the DeflateStream flushes the final compressed block, so outStream must only be
      // read after this using block ends.
      using (Stream compressor = new DeflateStream(outStream, CompressionMode.Compress)) {
        compressor.Write(inputData, 0, inputData.Length);
      }
      // GetBytes uses ToArray on a MemoryStream, which still works after the stream has been
      // closed by the compressor.
      compressedData = GetBytes(outStream);
      return new MemoryStream(compressedData);
    }

    /// <summary>
    /// Decompress a stream.
    /// </summary>
    /// <param name="pCompressedDataStream"></param>
    /// <returns></returns>
    public static Stream Decompress(Stream pCompressedDataStream) {
      MemoryStream outStream = new MemoryStream();
      byte[] decompressedData;
      byte[] buffer = new byte[1024];
      // Disposing the decompressor also closes the caller's input stream.
      using (Stream decompressor = new DeflateStream(pCompressedDataStream, CompressionMode.Decompress)) {
        while (true) {
          // Read may return fewer bytes than requested; only a zero return means the end of the
          // data.
          int nSize = decompressor.Read(buffer, 0, buffer.Length);
          if (nSize <= 0) {
            break;
          }
          outStream.Write(buffer, 0, nSize);
        }
      }
      decompressedData = GetBytes(outStream);
      return new MemoryStream(decompressedData);
    }

    private static byte[] GetBytes(Stream pStream) {
      // check for MemoryStream as this is much more efficient
      MemoryStream m_Stream = pStream as MemoryStream;
      // ToArray copies the whole buffer regardless of the current position.
      if (m_Stream != null) return m_Stream.ToArray();

      try {
        // this covers most streams, but may fail in some cases
        byte[] buffer = new byte[pStream.Length - pStream.Position];
        // Reads the rest from the current position, looping since a single Read may return fewer
        // bytes than asked.
        int total = 0;
        while (total < buffer.Length) {
          int nRead = pStream.Read(buffer, total, buffer.Length - total);
          if (nRead <= 0) break;
          total += nRead;
        }
        if (total < buffer.Length) Array.Resize(ref buffer, total);
        return buffer;
      } catch (Exception) {
        // read byte by byte if all else fails
        TraceFns.WriteLine("Warning: reading stream inefficiently");
        // Fallback for streams whose Length throws, such as non-seekable ones; it reads until
        // ReadByte returns -1.
        List<byte> buffer = new List<byte>();
        while (true) {
          int next = pStream.ReadByte();
          if (next == -1) break;
          buffer.Add((byte) next);
        }
        return buffer.ToArray();
      }
    }
  }
}
