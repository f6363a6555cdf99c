/*
 * Chooses the WCF binding for push channels from the URI scheme: polling duplex HTTP, with
 * transport security for https, or a binary-encoded TCP custom binding for any other scheme.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace FensaFen.EntityModel {
  public static class PushFns {
    public static System.ServiceModel.Channels.Binding GetDefaultSilverlightPushBinding(string scheme) {
      System.ServiceModel.Channels.Binding binding = null;
      // StartsWith matches both http and https, so both take the polling duplex branch.
      if (scheme.StartsWith("http")) {
        // MultipleMessagesPerPoll lets one poll response carry several queued server messages.
        var pboundBinding = new System.ServiceModel.PollingDuplexHttpBinding(System.ServiceModel.Channels.PollingDuplexMode.MultipleMessagesPerPoll
          );  
        // One-hour timeouts keep an idle subscription channel open between infrequent
        // notifications.
        pboundBinding.InactivityTimeout = TimeSpan.FromHours(1);
        pboundBinding.ReceiveTimeout = TimeSpan.FromHours(1);
        // Message and buffer limits are raised to Int32.MaxValue so large notification payloads
        // are not rejected.
        pboundBinding.MaxReceivedMessageSize = Int32.MaxValue;
        pboundBinding.MaxBufferSize = Int32.MaxValue;
        if(scheme == "https")
          pboundBinding.Security.Mode = System.ServiceModel.PollingDuplexHttpSecurityMode.Transport;
        binding = pboundBinding;
      } else {
        var elements = new BindingElementCollection();
        elements.Add(new BinaryMessageEncodingBindingElement());
        var tcpBindingElement = new TcpTransportBindingElement();
        tcpBindingElement.MaxReceivedMessageSize = int.MaxValue;
        tcpBindingElement.MaxBufferSize = int.MaxValue;
        elements.Add(tcpBindingElement);
        binding = new CustomBinding(elements);
      }
      return binding;
    }
  }
}
