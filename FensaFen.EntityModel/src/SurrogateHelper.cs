using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Caches, per thread, the surrogate created for each source object.
  /// </summary>
  internal class SurrogateHelper {

    /// <summary>
    /// Each thread has its own map, so no locking is needed, but entries stay until Reset is called
    /// on that same thread.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<Object, Object> __surrogateMap;

    /// <summary>
    /// Get the surrogate for a source object, creating it if not yet cached.
    /// </summary>
    /// <typeparam name="T">Type of the source</typeparam>
    /// <typeparam name="U">Type of the surrogate</typeparam>
    /// <param name="source">Source object</param>
    /// <param name="func">Creates the surrogate for the source</param>
    /// <returns>Surrogate that matches source</returns>
    public static U Get<T, U>(T source, Func<T, U> func) {
      if (__surrogateMap == null) {
        __surrogateMap = new Dictionary<object, object>();
      }

      object result;
      // Keys use the source's own equality, so equal but distinct sources share one surrogate; a
      // null source throws.
      if (!__surrogateMap.TryGetValue(source, out result)) {
        result = func(source);
        __surrogateMap[source] = result;
      }

      // Throws if the same source was cached earlier with a surrogate of a different type.
      return (U)result;
    }

    /// <summary>
    /// Clears only the calling thread's map.
    /// </summary>
    public static void Reset() {
      if (__surrogateMap != null) {
        __surrogateMap.Clear();
      }
    }

  }
}
