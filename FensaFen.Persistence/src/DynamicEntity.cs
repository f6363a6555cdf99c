using System;
using System.Data;
using System.Linq;

namespace FensaFen.Persistence {
  /// <summary>
  /// Dynamic entities must inherit from DynamicEntity
  /// </summary>
  [Serializable]
  public class DynamicEntity : Entity {
    /// <summary>
    /// CT
    /// </summary>
    public DynamicEntity(DataRowBuilder pRowBuilder) : base(pRowBuilder) {}
  }
}
