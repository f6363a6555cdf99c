using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Keeps an internal backup of the current OriginalValues.
  /// </summary>
  internal class BackupValuesMap : Dictionary<string, object> {

    public BackupValuesMap() {
    }

    /// <summary>
    /// Copies the entries, so later changes to the source map are not reflected.
    /// </summary>
    public BackupValuesMap(IDictionary<string, object> map)
      : base(map) {
    }
  }

  /// <summary>
  /// Internal class that keeps the current original values.
  /// </summary>
  [CollectionDataContract(Name = "OriginalValuesMap", ItemName = "OriginalValues", KeyName = "Name", ValueName = "OriginalValue")]
  internal class OriginalValuesMap : BackupValuesMap {

    public OriginalValuesMap() {
    }

    public OriginalValuesMap(IDictionary<String, object> map)
      : base(map) {
    }
  }
}
