/*
 * Defines the operators And, Or and Not, with None as zero.
 */
namespace FensaFen.Linq {
  internal enum PredicateDescriptionOperator {
    None = 0,
    And,
    Or,
    Not
  }
}
