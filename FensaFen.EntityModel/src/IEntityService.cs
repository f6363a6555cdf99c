/*
 * Adds internal registration and lookup of entity servers, keyed by data source extension and
 * composition context name.
 */
using System;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal interface IEntityService : IEntityServiceContract {
    IEntityServerContract GetEntityServer(String dataSourceExtension, String compositionContextName);
    void AddServer(IEntityServerContract server, String dataSourceExtension, String compositionContextName);
  }
}
