using System;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The id generator used when no <see cref="IIdGenerator"/> applies to a data source: it issues no
  /// temporary ids.
  /// </summary>
  [DataContract]
  public class NullIdGenerator : IIdGenerator {

    /// <summary>
    /// Never chosen for a data source; it is only the last resort.
    /// </summary>
    public bool IsApplicable(IDataSourceKey dataSourceKey) {
      return false;
    }

    /// <summary>
    /// Always throws: there is no generator for the property's data source.
    /// </summary>
    public object GetNextTempId(DataEntityProperty property) {
      throw new FensaFenException("No IIdGenerator was found for the data source of " + property.EntityType.Name + "." + property.Name +
        ". An IIdGenerator implementation must be exported (MEF) from an assembly the composition probes.");
    }

    /// <summary>
    /// No id is a temporary id of this generator.
    /// </summary>
    public bool IsTempId(UniqueId uniqueId) {
      return false;
    }

    /// <summary>
    /// Always empty.
    /// </summary>
    public UniqueIdCollection TempIds {
      get { return new UniqueIdCollection(); }
    }

    /// <summary>
    /// Nothing to reset.
    /// </summary>
    public void Reset() {
    }

    /// <summary>
    /// There are no temporary ids to map; callers must handle a null map.
    /// </summary>
    public UniqueIdMap GetRealIdMap(UniqueIdCollection tempIds, IDataSourceKey dataSourceKey) {
      return null;
    }
  }
}
