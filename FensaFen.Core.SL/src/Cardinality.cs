using System;

namespace FensaFen.Core {
  /// <summary>
  /// Represents the cardinality of an entity's properties.
  /// </summary>
  [Flags]
  public enum Cardinality {
    /// <summary>
    /// Combinations are bitwise ORs: ZeroOrOne = 1|2 = 3, OneOrMore = 2|4 = 6, ZeroOrMore = 1|2|4 =
    /// 7. Zero|MoreThanOne (5) has no name.
    /// </summary>
    Zero=1,
    One=2,
    MoreThanOne=4,
    // two flag combos
    ZeroOrOne=3,
    ZeroOrMore=7,
    OneOrMore=6,
    // the names the type lookups use
    ExactlyOne=One,
    Many=MoreThanOne,
  }

}
