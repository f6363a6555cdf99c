/*
 * Exported temp-id generator contract: it checks whether it applies to a data source, issues and
 * recognizes temp ids, exposes them, and maps them to real ids.
 */
using System;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  [InterfaceExport(typeof(IIdGenerator))]
  public interface IIdGenerator {
    Boolean IsApplicable(IDataSourceKey dataSourceKey);

    Object GetNextTempId(DataEntityProperty property);
    Boolean IsTempId(UniqueId uniqueId);

    UniqueIdCollection TempIds { get; }

    void Reset();
    
    UniqueIdMap GetRealIdMap(UniqueIdCollection tempIds, IDataSourceKey dataSourceKey);
  }

}
