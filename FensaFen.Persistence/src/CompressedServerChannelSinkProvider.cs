using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;


namespace FensaFen.Persistence
{
  /// <summary>
  /// The server-side provider for the compressed channel sink.
  /// </summary>
  public class CompressedServerChannelSinkProvider : IServerChannelSinkProvider
  {
    private IServerChannelSinkProvider mNextProvider;

    /// <summary>Returns the next provider in the chain.</summary>
    public IServerChannelSinkProvider Next
    {
      get { return mNextProvider; }
      set { mNextProvider = value; }
    }

    /// <summary>
    /// Constructs a CompressedServerChannelSinkProvider.
    /// </summary>
    public CompressedServerChannelSinkProvider()
    {
    }

    /// <summary>
    /// Constructs a CompressedServerChannelSinkProvider. Required to allow
    /// the ChannelServices to create this class when configured
    /// in the config file.
    /// </summary>
    public CompressedServerChannelSinkProvider(IDictionary pProperties, ICollection pProviderData)
    {
    }

    /// <summary>
    /// Required by the interface but does nothing.
    /// </summary>
    /// <param name="pChannelData"></param>
    public void GetChannelData(IChannelDataStore pChannelData)
    {
    }

    /// <summary>
    /// Creates a CompressedServerChannelSink object.
    /// </summary>
    /// <param name="pChannel">Passed on to the next provider.</param>
    /// <returns>A CompressedServerChannelSink object.</returns>
    public IServerChannelSink CreateSink(IChannelReceiver pChannel)
    {
      // The next provider's sink is created first so the compressed sink can wrap it. With no next
      // provider, the next sink is null.
      IServerChannelSink nextSink = null;
      if (Next != null)
      {
        nextSink = Next.CreateSink(pChannel);
      }

      return new CompressedServerChannelSink(nextSink);
    }
  }
}
