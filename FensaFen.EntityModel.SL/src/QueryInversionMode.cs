/*
 * Query inversion modes; Try is zero and so the default value.
 */
namespace FensaFen.EntityModel {
  public enum QueryInversionMode {
    Try,
    On,
    Off,
    Manual
  }
}
