namespace FensaFen.Linq {
  /// <summary>
  /// Operators used in defining <see cref="IPredicate"/> instances.
  /// </summary>
  /// <example>  
  /// <code language="cs" title="Example" region="FilterOperatorsExample" lang="cs" />
  /// <code language="vb" title="Example" region="FilterOperatorsExample" lang="vb" />
  /// </example>
  public enum FilterOperator {

    /// <summary>Tests whether the left value is less than the right value.</summary>
    IsLessThan,
    /// <summary>Tests whether the left value is less than or equal to the right value.</summary>
    IsLessThanOrEqualTo,
    /// <summary>Tests whether the left value is equal to the right value.</summary>
    IsEqualTo,
    /// <summary>Tests whether the left value is not equal to the right value.</summary>
    IsNotEqualTo,
    /// <summary>Tests whether the left value is greater than or equal to the right value.</summary>
    IsGreaterThanOrEqualTo,
    /// <summary>Tests whether the left value is greater than the right value.</summary>
    IsGreaterThan,
    /// <summary>Tests whether the left string value starts with the right string value, with a case sensitive comparison.</summary>
    StartsWith,
    /// <summary>Tests whether the left string value ends with the right string value, with a case sensitive comparison.</summary>
    EndsWith,
    /// <summary>Tests whether the left string value contains the right string value, with a case sensitive comparison.</summary>
    Contains,
    /// <summary>Tests whether the left value is a member of a collection of values.</summary>
    InList,
    /// <summary>Evalutes the instances within a collection against a contained predicate.</summary>
    Any,
    /// <summary>Evalutes all the instances within a collection against a contained predicate.</summary>
    All
  }
}
