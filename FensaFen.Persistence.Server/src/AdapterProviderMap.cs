using System;

using FensaFen.Util;

namespace FensaFen.Persistence.Server {
  /// <summary>
  /// Provides access to a <see cref="IAdapterProvider"/>
  /// </summary>
  /// <remarks>This class exists for the purpose of extensibility.  In particular it
  /// provides a place to connect a dependency injection container.  For example
  /// if IAdapterProvider type has multiple implementations such as a pure DevForce provider
  /// and a LLBLGen adapter provider.  This class could be subclassed and provide the ability
  /// to select which provider type to use for a particular <see cref="System.Type"/>
  /// </remarks>
  public class AdapterProviderMap {

    /// <summary>
    /// Returns a <see cref="IAdapterProvider"/> for a type based on <see cref="System.Type"/> and <see cref="IDataSourceKey"/>  
    /// </summary>
    /// <param name="pEntityType">A <see cref="System.Type"/> whose provider we want to retrieve. </param>
    /// <param name="pDataSourceKey">The <see cref="IDataSourceKey"/> that is associated with this type </param>
    /// <param name="pGarvinexSession">The <see cref="GarvinexSession"/> currently in effect</param>
    /// <returns>An <see cref="IAdapterProvider"/></returns>
    public IAdapterProvider GetProvider(Type pEntityType, IDataSourceKey pDataSourceKey, Garvinex.Server.SessionManagement.Session pGarvinexSession) {
      // LookupProvider builds a new provider on every call, so each request gets its own provider
      // bound to the given session, and none is cached or shared.
      IAdapterProvider provider = LookupProvider(pEntityType, pDataSourceKey, pGarvinexSession);
      if (provider != null)
        return provider;
      // The message has no separator between the type and "IDataSourceKey". pDataSourceKey must be
      // non-null here, or building the message itself throws.
      throw new FensaFen.Util.FensaFenException("Unable to find an IAdapterProvider for type: " + pEntityType + "IDataSourceKey: " + pDataSourceKey.Name);
    }

    private IAdapterProvider LookupProvider(Type pEntityType, IDataSourceKey pDataSourceKey, Garvinex.Server.SessionManagement.Session pGarvinexSession) {
      // The provider is initialized for this entity type and key before it is returned, so callers
      // never see an uninitialized provider.
      RdbAdapterProvider provider = new RdbAdapterProvider(pGarvinexSession);
      provider.Initialize(pEntityType, pDataSourceKey);
      return provider;
    }


  }
}
