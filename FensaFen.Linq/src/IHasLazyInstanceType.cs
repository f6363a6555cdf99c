using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  /// <summary>
  /// Defines a common interface for <see cref="IPredicateExpressionBuilder"/> instances that support a delayed
  /// resolution of instance type.
  /// </summary>
  internal interface IHasLazyInstanceType {
    /// <summary>The type of the instances a predicate targets.</summary>
    Type InstanceType { get; }

    /// <summary>
    /// Sets the actual instance type after it can be resolved.
    /// </summary>
    /// <param name="instanceType">The instance type this predicate targets.</param>
    void SetInstanceType(Type instanceType);
  }
}
