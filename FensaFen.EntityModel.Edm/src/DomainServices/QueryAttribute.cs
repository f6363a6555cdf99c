using System;

namespace FensaFen.Core.DomainServices {
  /// <summary>
  /// Marks a method of an <see cref="EnableClientAccessAttribute"/> class as a query method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class QueryAttribute : Attribute {
    /// <summary>
    /// When set, clients address the query by the method's own name, not by the name less its
    /// Get/Fetch/... prefix.
    /// </summary>
    public bool PreserveName { get; set; }
  }
}
