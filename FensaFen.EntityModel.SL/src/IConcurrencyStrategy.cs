using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Sets new concurrency values on entities.
  /// </summary>
  [InterfaceExport(typeof(IConcurrencyStrategy))]
  public interface IConcurrencyStrategy {
    /// <summary>
    /// Implementations decide from the data source key whether they handle it.
    /// </summary>
    bool IsApplicable(IDataSourceKey dataSourceKey);
    /// <summary>
    /// Writes a new concurrency value for the property onto the entity.
    /// </summary>
    void SetNewConcurrencyValue(DataEntityProperty property, object entity);
  }
}
