using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Used within an EntityProperty of type Guid and with concurrencyMode == ConcurrencyStrategy.AutoGuid
  /// set on the first property of an EntityType that is of type Guid and has the IsKey == true.
  /// In this case we probably want every Guid entity within this grouping to be a 'Sequential' Guid.
  /// </summary>
  public enum GuidOrdering {
    /// <summary>
    /// Conforms to the CLR sequential guid generation scheme - multiple guids generated within
    /// a very short time may end up being slightly 'out of order'. 
    /// If EntityQueries are ordering the keys they may then be a bigger chance - although still small - 
    /// for the CLR key generation to be misordered in certain rare instances.
    /// </summary>
    CLR,
    /// <summary>
    /// Guids generated are sequential as defined by the MSSQL database engine instead of by the CLR. 
    /// </summary>
    SqlServer,
  }
}
