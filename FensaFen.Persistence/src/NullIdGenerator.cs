using System;
using FensaFen.Util;


namespace FensaFen.Persistence {
  /// <summary>
  /// Null id generator in case we don't find one.
  /// </summary>
  [Serializable]
  public class NullIdGenerator : IIdGenerator {
    /// <summary>
    /// Every NullIdGenerator returns this same collection, so nothing should be added to it.
    /// </summary>
    private static readonly UniqueIdCollection msEmptyList = new UniqueIdCollection();

    /// <summary>
    /// Returns list of temp ids generated previously.  Always an empty list since this
    /// IdGenerator doesn't support id generation.
    /// </summary>
    public UniqueIdCollection TempIds {
      get { return msEmptyList; }
    }

    /// <summary>
    /// Always returns false since this IdGenerator can't be used with any DataSourceKey.
    /// </summary>
    public bool IsApplicable(IDataSourceKey pDsKey) {
      // Last resort case which will cause remote exceptions.
      return false;
    }

    /// <summary>
    /// Always throws since this IdGenerator doesn't support id generation.
    /// </summary>
    /// <param name="pColumn"></param>
    /// <returns></returns>
    public object GetNextTempId(EntityColumn pColumn) {
      // Always throws FensaFenException. The return is never reached.
      ThrowError();
      return null;
    }

    /// <summary>
    /// Always false since no TempIds are ever generated.
    /// </summary>
    /// <param name="pUniqueId"></param>
    /// <returns></returns>
    public bool IsTempId(UniqueId pUniqueId) {
      return false;
    }

    /// <summary>
    /// Do nothing.
    /// </summary>
    public void Reset() {
    }

    /// <summary>
    /// Do nothing, return null.
    /// </summary>
    public UniqueIdMap GetRealIdMap(UniqueIdCollection pUniqueIds, IDataSourceKey pDataSourceKey) {
      // Callers must handle a null map.
      return null;
    }


    // By forcing all errors to come from a single method we can have one fixit point for testing.
    private static void ThrowError() {
      // The message points to a ProbeAssemblyName entry, because IdGeneratorFactory searches only
      // the listed assemblies.
      throw new FensaFenException("No class implementing FensaFen.Persistence.IIdGenerator was found. " +
        "If this class does exist then you may need to add an <ProbeAssemblyName> node to FensaFen.ibconfig file.");
    }
  }
}
