using System;
using System.IO;
using System.Runtime.Remoting.Messaging;

using log4net;
using System.Runtime.Remoting.Channels;
using Garvinex.Cache;
using System.Reflection;
using System.Runtime.Remoting;

namespace FensaFen.Persistence
{
  /// <summary>
  /// A client channel sink that applies Zlib compression to the request and decompresses the returned byte[]
  /// </summary>
  public class CompressedClientChannelSink : BaseChannelSinkWithProperties, IClientChannelSink
  {

    #region Private Static Fields

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    #endregion

    #region Private Fields

    private const string CONTENT_TYPE = "Content-Type";

    /// <summary>
    /// This is compared exactly with the response Content-Type, so a value with added parameters
    /// takes the error path.
    /// </summary>
    private const string BINARY_PAYLOAD = "application/octet-stream";

    private IClientChannelSink mNextSink;
    #endregion

    public IClientChannelSink NextChannelSink
    {
      get { return this.mNextSink; }
    }

    public CompressedClientChannelSink(IClientChannelSink pNextSink)
    {
      this.mNextSink = pNextSink;
    }

    #region IClientChannelSink Members

    /// <summary>
    /// Not used in client, not impliemented
    /// </summary>
    /// <param name="pSinkStack"></param>
    /// <param name="pMessage"></param>
    /// <param name="pHeaders"></param>
    /// <param name="pStream"></param>
    public void AsyncProcessRequest(IClientChannelSinkStack pSinkStack, IMessage pMessage, ITransportHeaders pHeaders, Stream pStream)
    {
      // Asynchronous calls through this sink always throw.
      throw new NotImplementedException();
    }

    /// <summary>
    /// Not used in client, not impliemented
    /// </summary>
    /// <param name="pSinkStack"></param>
    /// <param name="pState"></param>
    /// <param name="pHeaders"></param>
    /// <param name="pStream"></param>
    public void AsyncProcessResponse(IClientResponseChannelSinkStack pSinkStack, object pState, ITransportHeaders pHeaders, Stream pStream)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Not used in client, not impliemented
    /// </summary>
    /// <param name="pMessage"></param>
    /// <param name="pHeaders"></param>
    /// <returns></returns>
    public Stream GetRequestStream(IMessage pMessage, ITransportHeaders pHeaders)
    {
      // Returning null leaves the formatter to create the request stream, which ProcessMessage
      // then compresses.
      return null;
    }

    /// <summary>
    /// Compresses the request; if the content type of the response is Zlib'd byte[] we first decompress the stream before passing it back
    /// </summary>
    /// <param name="pMessage"></param>
    /// <param name="pRequestHeaders"></param>
    /// <param name="pRequestStream"></param>
    /// <param name="pResponseHeaders"></param>
    /// <param name="pResponseStream"></param>
    public void ProcessMessage(IMessage pMessage, ITransportHeaders pRequestHeaders, Stream pRequestStream, out ITransportHeaders pResponseHeaders, out Stream pResponseStream)
    {
      // The next sink and the server only ever see the compressed request bytes, never the
      // caller's original stream.
      using (var performanceLogger = new PerformanceLogger("", true))
      {
        // Compress the stream
        var compressedRequestStream = Compression.Compress(pRequestStream);

        // Get the response
        Stream outResponseStream;
        //response message to follow
        mNextSink.ProcessMessage(pMessage, pRequestHeaders, compressedRequestStream, out pResponseHeaders, out outResponseStream);

        //decompress only if we get byte[] content
        if ((string)pResponseHeaders[CONTENT_TYPE] == BINARY_PAYLOAD)
        {
          pResponseStream = Compression.Decompress(outResponseStream);

          var requestLogMessage = "";
          try
          {
            // A failure to read the arguments only changes the log text, and the call still
            // returns its response.
            requestLogMessage = performanceLogger.ObjectArrayToString((Object[])pMessage.Properties["__Args"]);
          }
          catch (Exception ex)
          {
            requestLogMessage = "ERROR: " + ex.Message;
          }

          // Sizes are whole kilobytes of the uncompressed request and the decompressed response,
          // padded to seven digits, so 1500 bytes logs as 0000001.
          performanceLogger.LogMessage = string.Format("RPC Req:{0:0000000}kb Resp:{1:0000000}kb | {2} {3}",
              pRequestStream.Length / 1024, pResponseStream.Length / 1024, pMessage.Properties["__MethodName"], requestLogMessage);
        }
        else
        {
          // Any other content type is read as error text from the server, so the call throws
          // instead of returning a stream, and no size line is set.
          using (TextReader readServerErrorStream = new StreamReader(outResponseStream))
          {
            throw new RemotingException("Internal Server Error: " + readServerErrorStream.ReadToEnd());
          }
        }
      }
    }

    #endregion

  }
}
