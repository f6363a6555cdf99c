using System.Linq;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates the persistence failures that may occur.
  /// </summary>
  public enum PersistenceFailure {
    /// <summary>Failure connecting to underlying persistence provider.</summary>
    Connection,
    /// <summary>Failure validating data from backing store.</summary>
    Data,
    /// <summary>Failure occurred involving filtering of the EntityGroup.</summary>
    QueryFilter,
    /// <summary>Validation of a property or entity failed.</summary>
    Validation,
    /// <summary>Authorization failure.</summary>
    Authorization,
    /// <summary>The row was underlying persistence provider was inconsistent with the cache.</summary>
    Concurrency,
    /// <summary>The Save operation was cancelled.</summary>
    Cancelled,
    /// <summary>License expired.</summary>
    License,
    /// <summary>Other failure.</summary>
    Other,
  }

  /// <summary>
  /// Enumerates the operations during which a persistence exception occurred.
  /// </summary>
  public enum PersistenceOperation {
    /// <summary>
    /// Implicit values run Connect = 0 through Other = 5. Inserting a member shifts IdFixup (4) and
    /// Other.
    /// </summary>
    Connect,
    Login,
    Query,
    Save,
    /// <summary>Failure occurred during temp key -> real Id generation.</summary>
    IdFixup,
    Other
  }

}
