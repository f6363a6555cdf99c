using System;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal partial class EntityService {

    /// <summary>
    /// Registers a server created elsewhere (an EntityServer built by its WCF host) under the key
    /// GetEntityServer uses, so in-process callers on the server reach that same instance.
    /// </summary>
    public virtual void AddServer(IEntityServerContract server, string dataSourceExtension, string compositionContextName) {
      lock (__lock) {
        _entityServerMap[GetServerKey(dataSourceExtension, compositionContextName)] = server;
      }
    }

    /// <summary>
    /// The map key for a data source extension and composition context name, as GetEntityServer
    /// forms it: "dsx:cc", or DefaultServerName for no extension and the default context.
    /// </summary>
    protected static string GetServerKey(string dataSourceExtension, string compositionContextName) {
      if (string.IsNullOrEmpty(dataSourceExtension)
        && (string.IsNullOrEmpty(compositionContextName) || compositionContextName == CompositionContext.Default.Name)) {
        return DefaultServerName;
      }
      return dataSourceExtension + ":" + compositionContextName;
    }
  }
}
