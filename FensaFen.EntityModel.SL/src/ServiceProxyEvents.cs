using System.ServiceModel;
using System.ServiceModel.Description;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// SP class exposing events to customize communications between client and host.
  /// <para>
  /// This is an <b>Extensibility</b> point of the EntityModel framework that can be exported by an MEF
  /// <see href="http://msdn.microsoft.com/en-us/library/dd460648.aspx">export provider</see>.
  /// </para>
  /// </summary>
  [DefaultExport(typeof(ServiceProxyEvents))]
  public class ServiceProxyEvents {

    /// <summary>
    /// Method that is invoked after endpoint is instantiated but before any channels are created.
    /// </summary>
    /// <param name="endpoint">Newly created endpoint for the proxy.</param>
    public virtual void OnEndpointCreated(ServiceEndpoint endpoint) {

    }

    /// <summary>
    /// Method that is invoked after the channel factory is instantiated but before any channels are created.
    /// </summary>
    /// <param name="factory">Newly created channel factory for the proxy</param>
    public virtual void OnFactoryCreated(ChannelFactory factory) {

    }
  }
}
