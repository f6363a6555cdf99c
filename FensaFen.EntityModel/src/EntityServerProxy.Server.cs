using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal partial class EntityServerProxy {

    /// <summary>
    /// The local (in-process) proxy for a data source extension and composition context, as used by
    /// server-side EntityManagers; cached under the key CreateInstance gives a local manager.
    /// </summary>
    public static EntityServerProxy GetInstance(string dataSourceExtension, string compositionContextName) {
      EntityServerProxy proxy;
      var extension = string.IsNullOrEmpty(dataSourceExtension) ? "Default" : dataSourceExtension;
      var composition = (string.IsNullOrEmpty(compositionContextName) || compositionContextName == CompositionContext.Default.Name) ? "" : compositionContextName;
      var key = $"{extension}_{composition}__0";
      lock (__lock) {
        if (!__proxyMap.TryGetValue(key, out proxy)) {
          proxy = new EntityServerProxy(dataSourceExtension, compositionContextName, null, false);
          __proxyMap.Add(key, proxy);
        }
        return proxy;
      }
    }
  }
}
