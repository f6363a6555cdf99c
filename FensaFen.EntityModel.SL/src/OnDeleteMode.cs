/*
 * Actions on delete; None is zero and so the default value.
 */
namespace FensaFen.EntityModel {
  public enum OnDeleteMode {
    None,
    Cascade,
    Restrict
  }
}
