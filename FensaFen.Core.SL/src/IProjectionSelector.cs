using System;
using System.Linq.Expressions;

namespace FensaFen.Core {
  /// <summary>
  /// Contract for projection selectors.
  /// This is an internal interface and not usually accessed by client code.
  /// </summary>
  public interface IProjectionSelector {
    /// <summary>
    ///  The source of the projection operation.
    /// </summary>
    Type InstanceType { get; }
    /// <summary>
    /// The target of the projection operation.
    /// Usually derived.
    /// </summary>
    Type ProjectionType { get; }
    /// <summary>
    /// Creates a <see cref="LambdaExpression"/>
    /// from the projection selector.
    /// </summary>
    /// <param name="delegateType">
    /// An optional delegate type that indicates the type of
    /// lambda expression to construct.
    /// </param>
    /// <returns>
    /// The constructed lambda.
    /// </returns>
    LambdaExpression ToLambdaExpression(Type delegateType = null);
  }
}
