using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace FensaFen.Core.Wcf.Extensions {

  /// <summary>
  /// Wraps another message encoding element: the gzip encoder factory decorates the factory the
  /// inner element creates.
  /// </summary>
  public sealed class GZipMessageEncodingBindingElement
    : MessageEncodingBindingElement {

    /// <summary>
    /// With no argument, binary encoding is the wrapped encoding.
    /// </summary>
    public GZipMessageEncodingBindingElement()
      : this(new BinaryMessageEncodingBindingElement()) {
    }

    public GZipMessageEncodingBindingElement(MessageEncodingBindingElement messageEncoderBindingElement) {
      mInnerBindingElement = messageEncoderBindingElement;
    }

    private MessageEncodingBindingElement mInnerBindingElement;

    public MessageEncodingBindingElement InnerMessageEncodingBindingElement {
      get {
        return mInnerBindingElement;
      }
      set {
        mInnerBindingElement = value;
      }
    }

    public override MessageEncoderFactory CreateMessageEncoderFactory() {
      return new GZipMessageEncoderFactory(mInnerBindingElement.CreateMessageEncoderFactory());
    }

    /// <summary>
    /// MessageVersion is read from and written to the inner element, so setting it here changes the
    /// wrapped encoding.
    /// </summary>
    public override MessageVersion MessageVersion {
      get {
        return mInnerBindingElement.MessageVersion;
      }
      set {
        mInnerBindingElement.MessageVersion = value;
      }
    }

    public override BindingElement Clone() {
      return new GZipMessageEncodingBindingElement(mInnerBindingElement);
    }

    public override T GetProperty<T>(BindingContext context) {
      return base.GetProperty<T>(context);
    }

    /// <summary>
    /// Builds the channel factory.
    /// </summary>
    /// <typeparam name="TChannel">The type of the channel.</typeparam>
    /// <param name="context">The binding context.</param>
    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context) {
      if (context == null)
        throw new ArgumentNullException("context");

      // Adding this element to the binding parameters lets the transport further down the stack
      // find the message encoding to use; the channel factory itself comes from the rest of the
      // binding.
      context.BindingParameters.Add(this);
      return context.BuildInnerChannelFactory<TChannel>();
    }

    /// <summary>
    /// Determines whether this instance can build channel factory.
    /// </summary>
    /// <typeparam name="TChannel">The type of the channel.</typeparam>
    /// <param name="context">The binding context.</param>
    /// <returns>
    /// 	<c>true</c> if this instance can build channel factory; otherwise, <c>false</c>.
    /// </returns>
    public override bool CanBuildChannelFactory<TChannel>(BindingContext context) {
      return base.CanBuildChannelFactory<TChannel>(context);
    }
  }
}
