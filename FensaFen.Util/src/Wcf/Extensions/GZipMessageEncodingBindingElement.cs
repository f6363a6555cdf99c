using System;
using System.ServiceModel.Channels;
using System.Xml;
using FensaFen.Core.Wcf.Extensions;

namespace FensaFen.Util.Wcf.Extensions {
  /// <summary>
  /// A message encoding that GZip-compresses what an inner encoding (binary by default) writes.
  /// <see cref="ReaderQuotas"/> are those of the inner binary encoding. The compression itself is
  /// FensaFen.Core's GZipMessageEncoderFactory.
  /// </summary>
  public sealed class GZipMessageEncodingBindingElement : MessageEncodingBindingElement {

    /// <summary>
    /// Binary is the default inner encoding.
    /// </summary>
    public GZipMessageEncodingBindingElement() : this(new BinaryMessageEncodingBindingElement()) { }

    public GZipMessageEncodingBindingElement(MessageEncodingBindingElement pInnerBindingElement) {
      mInnerBindingElement = pInnerBindingElement;
    }

    public MessageEncodingBindingElement InnerMessageEncodingBindingElement {
      get { return mInnerBindingElement; }
      set { mInnerBindingElement = value; }
    }

    /// <summary>The reader quotas of the inner encoding (a binary or text one).</summary>
    public XmlDictionaryReaderQuotas ReaderQuotas {
      get {
        var binary = mInnerBindingElement as BinaryMessageEncodingBindingElement;
        if (binary != null) return binary.ReaderQuotas;
        var text = mInnerBindingElement as TextMessageEncodingBindingElement;
        if (text != null) return text.ReaderQuotas;
        throw new NotSupportedException("The inner message encoding has no reader quotas");
      }
    }

    public override MessageEncoderFactory CreateMessageEncoderFactory() {
      // The inner encoder does the encoding, and the GZip factory compresses around it.
      return new GZipMessageEncoderFactory(mInnerBindingElement.CreateMessageEncoderFactory());
    }

    public override MessageVersion MessageVersion {
      get { return mInnerBindingElement.MessageVersion; }
      set { mInnerBindingElement.MessageVersion = value; }
    }

    public override BindingElement Clone() {
      // Clones the inner element, so changing a clone's message version leaves this one unchanged.
      return new GZipMessageEncodingBindingElement((MessageEncodingBindingElement)mInnerBindingElement.Clone());
    }

    public override T GetProperty<T>(BindingContext pContext) {
      // Quotas come from the inner encoding; other properties go to the base lookup.
      if (typeof(T) == typeof(XmlDictionaryReaderQuotas)) return (T)(object)ReaderQuotas;
      return base.GetProperty<T>(pContext);
    }

    public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext pContext) {
      if (pContext == null) throw new ArgumentNullException("pContext");
      // The transport below looks up the message encoding in the binding parameters. Without this,
      // it would use its own default encoder.
      pContext.BindingParameters.Add(this);
      return pContext.BuildInnerChannelFactory<TChannel>();
    }

    public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext pContext) {
      if (pContext == null) throw new ArgumentNullException("pContext");
      pContext.BindingParameters.Add(this);
      return pContext.BuildInnerChannelListener<TChannel>();
    }

    public override bool CanBuildChannelListener<TChannel>(BindingContext pContext) {
      if (pContext == null) throw new ArgumentNullException("pContext");
      // Added here too, so the capability check sees the same parameters as the actual build.
      pContext.BindingParameters.Add(this);
      return pContext.CanBuildInnerChannelListener<TChannel>();
    }

    private MessageEncodingBindingElement mInnerBindingElement;
  }
}
