using System;
using System.ServiceModel.Channels;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public static partial class RemoteServiceFns {

    #region Windows Store binding routines
    /// <summary>
    /// The binding of the "/winrt" endpoints: binary encoding over HTTP(S) or TCP, without the GZip
    /// encoder, which Windows Store clients do not have.
    /// </summary>
    public static Binding GetDefaultMetroBinding(string scheme) {
      TransportBindingElement transportElm;
      if (scheme == Uri.UriSchemeHttp) {
        transportElm = new HttpTransportBindingElement();
      } else if (scheme == Uri.UriSchemeHttps) {
        transportElm = new HttpsTransportBindingElement();
      } else if (scheme == Uri.UriSchemeNetTcp) {
        transportElm = new TcpTransportBindingElement();
      } else {
        throw new FensaFenException(string.Format("Unknown scheme '{0}' specified", scheme));
      }
      transportElm.MaxReceivedMessageSize = int.MaxValue;

      var msgEncodingElm = new BinaryMessageEncodingBindingElement();
      SetReaderQuotas(msgEncodingElm.ReaderQuotas);
      return new CustomBinding(msgEncodingElm, transportElm);
    }
    #endregion
  }
}
