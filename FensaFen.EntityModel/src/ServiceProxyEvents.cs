using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Provides hooks to customize the endpoints and channel factories created for service proxies.
  /// </summary>
  [DefaultExport(typeof(ServiceProxyEvents))]
  public class ServiceProxyEvents
    {
        #region Endpoint hook

        /// <summary>
        /// Called when a service endpoint has been created.
        /// </summary>
        /// <param name="endpoint">The created endpoint.</param>
        public virtual void OnEndpointCreated(ServiceEndpoint endpoint)
        {

            // Default implementation is intentionally empty

        }
        #endregion

        /// <summary>
        /// Called when a channel factory has been created.
        /// </summary>
        /// <param name="factory">The created channel factory.</param>
        public virtual void OnFactoryCreated(ChannelFactory factory)
        {
            // Default implementation is intentionally empty
        }

    }
}
