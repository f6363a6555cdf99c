using System;
using System.Runtime.Remoting.Channels;
using System.IO;
using System.Runtime.Remoting.Messaging;


namespace FensaFen.Persistence
{
  /// <summary>
  /// Server channel sink that decompresses requests and compresses responses.
  /// </summary>
  public class CompressedServerChannelSink : BaseChannelSinkWithProperties, IServerChannelSink
  {
    private IServerChannelSink mNextSink;

    /// <summary>
    /// The next sink in the chain.
    /// </summary>
    public IServerChannelSink NextChannelSink
    {
      get { return mNextSink; }
    }

    /// <summary>
    /// Constructs a new CompressedServerChannelSink.
    /// </summary>
    /// <param name="pNextSink">The next sink in the chain.</param>
    public CompressedServerChannelSink(IServerChannelSink pNextSink)
      : base()
    {
      mNextSink = pNextSink;
    }

    #region System.Runtime.Remoting.Channels.IServerChannelSink

    /// <summary>
    /// Asynchronous response processing is not supported.
    /// </summary>
    /// <param name="pSinkStack"></param>
    /// <param name="pState"></param>
    /// <param name="pResponseMessage"></param>
    /// <param name="pResponseHeaders"></param>
    /// <param name="pResponseStream"></param>
    public void AsyncProcessResponse(
        IServerResponseChannelSinkStack pSinkStack,
        object pState,
        IMessage pResponseMessage,
        ITransportHeaders pResponseHeaders,
        Stream pResponseStream)
    {
      // Only synchronous processing is supported. Responses are compressed inside ProcessMessage.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Decompresses the request stream. Causes the rest of the chain to be processed.
    /// </summary>
    /// <param name="pSinkStack"></param>
    /// <param name="pRequestMsg"></param>
    /// <param name="pRequestHeaders"></param>
    /// <param name="pRequestStream"></param>
    /// <param name="pResponseMsg"></param>
    /// <param name="pResponseHeaders"></param>
    /// <param name="pResponseStream"></param>
    /// <returns></returns>
    public ServerProcessing ProcessMessage(
        IServerChannelSinkStack pSinkStack,
        IMessage pRequestMsg,
        ITransportHeaders pRequestHeaders,
        Stream pRequestStream,
        out IMessage pResponseMsg,
        out ITransportHeaders pResponseHeaders,
        out Stream pResponseStream)
    {
      // The request is decompressed before the next sink sees it, so later sinks and the formatter
      // read plain data. The client side must compress with the same Compression scheme.
      pRequestStream = Compression.Decompress(pRequestStream);
      ServerProcessing result =
        mNextSink.ProcessMessage(pSinkStack, pRequestMsg, pRequestHeaders,
             pRequestStream, out pResponseMsg, out pResponseHeaders,
             out pResponseStream);
      // The response is compressed after the rest of the chain has written it. The status from the
      // next sink is returned unchanged.
      if (pResponseStream != null)
        pResponseStream = Compression.Compress(pResponseStream);
      // The client sink decompresses only responses marked as binary; Mono's binary formatter sink
      // leaves the mark out, so it is set here for the compressed payload.
      if (pResponseHeaders != null) pResponseHeaders["Content-Type"] = "application/octet-stream";
      return result;
    }

    /// <summary>
    /// Returns null; no response stream is supplied by this sink.
    /// </summary>
    /// <param name="pSinkStack"></param>
    /// <param name="pState"></param>
    /// <param name="pResponseMessage"></param>
    /// <param name="pResponseHeaders"></param>
    /// <returns></returns>
    public Stream GetResponseStream(
        IServerResponseChannelSinkStack pSinkStack,
        object pState,
        IMessage pResponseMessage,
        ITransportHeaders pResponseHeaders)
    {
      // Returning null means this sink supplies no response stream of its own.
      return null;
    }
    #endregion

  }
}
