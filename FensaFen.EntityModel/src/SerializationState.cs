/*
 * Values start at 1, so the default zero matches no named state.
 */
namespace FensaFen.EntityModel {

  public enum SerializationState {
    Materializing = 1,
    Serializing,
    SerializingForMerge,
    Deserializing,
    Saving
  }
}
