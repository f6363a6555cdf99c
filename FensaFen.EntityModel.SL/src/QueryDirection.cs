/*
 * Query directions; ToRole1 is 1, so 0 matches no member.
 */
namespace FensaFen.EntityModel {
  public enum QueryDirection {
    ToRole1 = 1,
    ToRole2
  }

}
