using System;
using System.IO;
using System.ServiceModel.Channels;
using Ionic.Zlib;

namespace FensaFen.Core.Wcf.Extensions {

  /// <summary>
  /// Encoder factory of <see cref="GZipMessageEncodingBindingElement"/>: its encoders gzip the bytes the
  /// inner (wrapped) encoder produces, at <see cref="CommunicationSettings.Default"/>'s compression level.
  /// </summary>
  public class GZipMessageEncoderFactory : MessageEncoderFactory {
    private readonly MessageEncoder _encoder;

    public GZipMessageEncoderFactory(MessageEncoderFactory innerFactory) {
      if (innerFactory == null) throw new ArgumentNullException("innerFactory");
      _encoder = new GZipMessageEncoder(innerFactory.Encoder);
    }

    public override MessageEncoder Encoder {
      get { return _encoder; }
    }

    public override MessageVersion MessageVersion {
      get { return _encoder.MessageVersion; }
    }

    private class GZipMessageEncoder : MessageEncoder {
      /// <summary>
      /// Both the content type and the media type report gzip, whatever the inner encoder uses.
      /// </summary>
      private const string GZipContentType = "application/x-gzip";
      private readonly MessageEncoder _innerEncoder;

      internal GZipMessageEncoder(MessageEncoder innerEncoder) {
        if (innerEncoder == null) throw new ArgumentNullException("innerEncoder");
        _innerEncoder = innerEncoder;
      }

      public override string ContentType {
        get { return GZipContentType; }
      }

      public override string MediaType {
        get { return GZipContentType; }
      }

      public override MessageVersion MessageVersion {
        get { return _innerEncoder.MessageVersion; }
      }

      public override bool IsContentTypeSupported(string contentType) {
        // A prefix match, so parameters after the media type are still accepted. && binds tighter
        // than ||.
        return contentType != null && contentType.StartsWith(GZipContentType, StringComparison.OrdinalIgnoreCase)
          || _innerEncoder.IsContentTypeSupported(contentType);
      }

      public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType) {
        // Decompressed first, because the inner encoder reads plain bytes.
        var decompressed = Decompress(buffer, bufferManager);
        var message = _innerEncoder.ReadMessage(decompressed, bufferManager);
        // Points the message at this encoder rather than the inner one.
        message.Properties.Encoder = this;
        return message;
      }

      public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType) {
        // leaveOpen keeps the transport stream open. gzStream is not disposed here, because the
        // returned message reads from it.
        var gzStream = new GZipStream(stream, CompressionMode.Decompress, true);
        return _innerEncoder.ReadMessage(gzStream, maxSizeOfHeaders);
      }

      public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset) {
        // The inner encoder writes at offset 0. messageOffset is applied only to the compressed
        // copy, so the requested leading space is reserved once.
        var plain = _innerEncoder.WriteMessage(message, maxMessageSize, bufferManager, 0);
        return Compress(plain, bufferManager, messageOffset);
      }

      public override void WriteMessage(Message message, Stream stream) {
        // Disposing gzStream writes the gzip trailer before the flush. leaveOpen keeps the
        // caller's stream open.
        using (var gzStream = new GZipStream(stream, CompressionMode.Compress, CommunicationSettings.Default.CompressionLevel, true)) {
          _innerEncoder.WriteMessage(message, gzStream);
        }
        stream.Flush();
      }

      private static ArraySegment<byte> Compress(ArraySegment<byte> buffer, BufferManager bufferManager, int messageOffset) {
        using (var memoryStream = new MemoryStream()) {
          // The inner using must end before ToArray, so that the final block and the trailer are
          // in memoryStream.
          using (var gzStream = new GZipStream(memoryStream, CompressionMode.Compress, CommunicationSettings.Default.CompressionLevel, true)) {
            gzStream.Write(buffer.Array, buffer.Offset, buffer.Count);
          }
          var compressedBytes = memoryStream.ToArray();
          // The buffer may be larger than asked for. Example: offset 4 and 100 compressed bytes
          // take at least 104 bytes and return the segment (4, 100).
          var bufferedBytes = bufferManager.TakeBuffer(compressedBytes.Length + messageOffset);
          Array.Copy(compressedBytes, 0, bufferedBytes, messageOffset, compressedBytes.Length);
          // The plain buffer came from the manager through the inner WriteMessage. It goes back
          // once compressed and must not be used afterwards.
          bufferManager.ReturnBuffer(buffer.Array);
          return new ArraySegment<byte>(bufferedBytes, messageOffset, compressedBytes.Length);
        }
      }

      private static ArraySegment<byte> Decompress(ArraySegment<byte> buffer, BufferManager bufferManager) {
        using (var source = new MemoryStream(buffer.Array, buffer.Offset, buffer.Count))
        using (var gzStream = new GZipStream(source, CompressionMode.Decompress))
        using (var target = new MemoryStream()) {
          gzStream.CopyTo(target);
          var bytes = target.ToArray();
          var bufferedBytes = bufferManager.TakeBuffer(bytes.Length);
          Array.Copy(bytes, 0, bufferedBytes, 0, bytes.Length);
          // The incoming buffer goes back to the pool; the inner message reads from the new pooled
          // copy.
          bufferManager.ReturnBuffer(buffer.Array);
          return new ArraySegment<byte>(bufferedBytes, 0, bytes.Length);
        }
      }
    }
  }
}
