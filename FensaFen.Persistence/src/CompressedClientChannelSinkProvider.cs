using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;



namespace FensaFen.Persistence
{
  /// <summary>
  /// The client-side provider for the compressed channel sink.
  /// </summary>
  public class CompressedClientChannelSinkProvider : IClientChannelSinkProvider
  {
    #region Fields

    private IClientChannelSinkProvider mNextProvider;
    #endregion

    #region Properties

    /// <summary>The next provider in the chain.</summary>
    public IClientChannelSinkProvider Next
    {
      get { return mNextProvider; }
      set { mNextProvider = value; }
    }
    #endregion

    #region Constructors

    /// <summary>
    /// Constructs a CompressedClientChannelSinkProvider.
    /// </summary>
    public CompressedClientChannelSinkProvider() { }

    /// <summary>
    /// Constructs a CompressedClientChannelSinkProvider. This constructor is required to 
    /// allow the object to be configurable.
    /// </summary>
    public CompressedClientChannelSinkProvider(IDictionary pProperties, ICollection pProviderData) { }

    #endregion

    #region IClientChannelSinkProvider Members

    /// <summary>
    /// Creates and connects a new CompressedClientChannelSink object.
    /// </summary>
    /// <param name="pChannel">Channel that is creating the client channel sink.</param>
    /// <param name="pUrl">The URL of the object to connect to.</param>
    /// <param name="pRemoteChannelData">Channel data for the remote channel.</param>
    public IClientChannelSink CreateSink(
        IChannelSender pChannel,
        string pUrl,
        object pRemoteChannelData)
    {
      // With no next provider, the compressed sink gets a null next sink. Otherwise it wraps the
      // sink that the rest of the chain creates.
      IClientChannelSink nextSink = null;
      if (Next != null)
        nextSink = Next.CreateSink(
                        pChannel, pUrl, pRemoteChannelData);

      return new CompressedClientChannelSink(nextSink);
    }
    #endregion


  }
}
