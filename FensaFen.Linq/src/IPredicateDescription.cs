namespace FensaFen.Linq
{
    using System;
    using System.Linq.Expressions;

    using FensaFen.Core;

    /// <summary>
    /// Provides a description of a Linq expression
    /// </summary>
    public interface IPredicateDescription
    {
        /// <summary>
        /// Type the predicate applies to; the lambda's parameter should accept instances of it.
        /// </summary>
        Type InstanceType { get; }
        /// <summary>
        /// Builds the predicate as a lambda for use in typed LINQ queries.
        /// </summary>
        LambdaExpression ToLambdaExpression();
    }
}
