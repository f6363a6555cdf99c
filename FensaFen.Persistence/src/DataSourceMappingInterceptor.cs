using FensaFen.Util; 

namespace FensaFen.Persistence {
  /// <summary>
  /// Class used for intercepting the DataSourceMapping collection before it is used.
  /// </summary>
  public class DataSourceMappingInterceptor {

    private static DataSourceMappingInterceptor msInstance;

    /// <summary>
    /// Provides access to the single allowed instance of this class or a derived class.
    /// </summary>
    /// <returns>An instance of this class or a derived class.</returns>
    public static DataSourceMappingInterceptor Instance {
      get {
        // Once an instance has been assigned, later calls return it without taking the lock.
        if (msInstance == null) {
          // thread-safe way of obtaining our DataSourceMappingInterceptor
          lock (typeof(DataSourceMappingInterceptor)) {
            // returns a derived type if one is found
            DataSourceMappingInterceptor newInterceptor =
              ReflectionFns.GetInstanceImplementing<DataSourceMappingInterceptor>(FensaFenConfig.Instance.ProbeAssemblyNames);
            // A subclass found in the probe assemblies replaces the base class, whose hook does
            // nothing.
            if (newInterceptor != null) {
              msInstance = newInterceptor;                    
            } else {
              msInstance = new DataSourceMappingInterceptor();
            }
          }
        }
        return msInstance;
      }
    }

    /// <summary>
    /// This method is called once for each IDataSourceKey/EntityTable combination when the
    /// <c>DataSourceMapping</c> collection for the specified key is created.
    /// </summary>
    /// <param name="pKey">The <c>IDataSourceKey</c> for which the collection is being created.</param>
    /// <param name="pEntityTable">An <c>EntityTable</c> in the <c>DataSourceMapping</c> collection.</param>
    public virtual void UpdateSourceMapping(IDataSourceKey pKey, EntityTable pEntityTable) {
    }
  }
}
