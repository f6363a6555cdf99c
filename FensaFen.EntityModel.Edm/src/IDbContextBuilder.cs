using System;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Creates the Code First DbContext for a data source key: from a DbContext subtype
  /// (<see cref="DbContextInfoBuilder"/>) or built on the fly for an EntityManager's entity types
  /// (<see cref="DbContextBuilder"/>).
  /// </summary>
  internal interface IDbContextBuilder {
    /// <summary>The DbContext subtype, or the EntityManager type of a dynamic builder.</summary>
    Type SourceType { get; }

    /// <summary>True when the model is built from an EntityManager's entity types.</summary>
    bool IsDynamicBuilder { get; }

    object CreateInstance(string nameOrConnectionString = null, string providerName = null);
  }
}
