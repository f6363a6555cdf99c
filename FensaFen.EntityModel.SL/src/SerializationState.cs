using System.ServiceModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates the Serialization State.<br />
  /// This will only be required if building a custom serializer/deserializer.
  /// </summary>
  public enum SerializationState {
    /// <summary>
    /// Starts at 1, so a zeroed value names no state.
    /// </summary>
    Materializing = 1,
    Serializing,
    SerializingForMerge,
    Deserializing,
    Saving
  }
}
