#region Imports

using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.DomainServices;
using FensaFen.Core.Reflection;
using FensaFen.Linq;

#endregion

namespace FensaFen.EntityModel.Edm
{
    internal class UdtTransformVisitor : TransformExpressionVisitor
    {
        #region Fields

        /// <summary>
        /// Tracks whether the expression tree was modified during the
        /// transform process.
        /// </summary>
        private bool _expressionWasModified;

        /// <summary>
        /// The query source that resulted from applying an updated model query.
        /// </summary>
        private IQueryable _source;

        /// <summary>
        /// Tracks whether this is a call to the default entity query method.
        /// </summary>
        private bool _isDefaultEntitySet;

        /// <summary>
        /// Holds a reference to the model query that was ultimately
        /// executed as the named query.
        /// </summary>
        private MethodInfo _namedQueryMethod;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="UdtTransformVisitor"/> class.
        /// </summary>
        public UdtTransformVisitor() { }

        #endregion

        #region Public Methods

        public static EntityQuery Transform(EntityQuery query)
        {
            var visitor = new UdtTransformVisitor { _isDefaultEntitySet = query.IsDefaultEntitySet };
            var newExpression = visitor.Visit(query.Expression);

            // When no proxy or entity set constant was replaced, the caller gets the very same
            // instance back, not a clone.
            if (!visitor._expressionWasModified)
            {
                // Return the original unmodified query if the expression was not changed.
                return query;
            }

            // Clone and modify the original named query to isolate the original query.
            var newQuery = (EntityQuery)query.Clone();

            // Assign the modified expression and named query.
            newQuery.Expression = newExpression;
            // When several constants are replaced, only the first source is kept as the named
            // query and its method as NamedQueryMethod.
            newQuery.NamedQuery = visitor._source;

            // Preserve the named query method and original client query.
            newQuery.NamedQueryMethod = visitor._namedQueryMethod;
            newQuery.OriginalClientQuery = query;

            // Check for include paths and apply if applicable.
            EntityQuery namedEntityQuery = newQuery.NamedQuery as EntityQuery;
            // The client query's include paths cannot be applied to a named query that is not an
            // EntityQuery, so they are rejected rather than silently dropped.
            if (namedEntityQuery == null && query.IncludePaths.Count > 0)
            {
                throw new InvalidOperationException("Include paths can only be specified on named queries that return an EntityQuery<T>.");
            }

            // Include paths declared by the named query itself are carried onto the rewritten
            // query.
            if (namedEntityQuery != null && namedEntityQuery.IncludePaths.Count > 0)
            {
                newQuery = newQuery.AddIncludePaths(namedEntityQuery.IncludePaths.ToArray());
            }

            return newQuery;
        }

        protected override Expression VisitConstant(ConstantExpression ce)
        {
            // Check for typed EntityQuery instances.

            // Convert EntityQueryProxy placeholders.
            var queryProxy = ce.Value as EntityQueryProxy;
            if (queryProxy != null)
            {
                // Returning the named query's expression splices the server-side query, with its
                // bound arguments, into the client tree in place of the placeholder.
                var queryable = GetUdtQueryable(
                    queryProxy.EntitySetName,
                    queryProxy.EntityType,
                    queryProxy.Parameters);

                if (queryable != null)
                {
                    return CreateObjectQuery(queryable);
                }
            }

            // Convert EntityQuery instances based on EntitySetName.
            var edmQuery = ce.Value as EntityQuery;
            if (edmQuery != null)
            {
                var queryable = GetUdtQueryable(
                    edmQuery.EntitySetName,
                    edmQuery.QueryableType,
                    edmQuery.Parameters);

                if (queryable != null)
                {
                    return CreateObjectQuery(queryable);
                }
            }

            // Constants with no entity set name, or a default entity set with no named method, are
            // left unchanged.
            return base.VisitConstant(ce);
        }

        #endregion

        #region Private Methods

        private Expression CreateObjectQuery(IQueryable source)
        {
            // Set the expression transformed flag.
            _expressionWasModified = true;

            // Assign source, if applicable.
            if (_source == null) _source = source;

            // Expression references attached arguments and value.
            var oqExpression = source.Expression;
            return oqExpression;
        }

        private IQueryable GetUdtQueryable(string entitySetName, Type returnEntityType, List<EntityQueryParameter> parameters)
        {
            if (string.IsNullOrEmpty(entitySetName))
            {
                return null;
            }

            // Locate query method.
            UdtQueryMethod queryMethod = UdtMethodMap.GetUdtQueryMethod(entitySetName, returnEntityType, parameters);

            if (queryMethod == null)
            {
                // Assume this is a generated entity type if the default set is used.
                bool assumePoco = !typeof(IEntity).IsAssignableFrom(returnEntityType);
                if (!_isDefaultEntitySet || assumePoco)
                {
                    string message = string.Format("Unable to locate a public query method named '{0}' for POCO type '{1}'.",
                            entitySetName, returnEntityType.FullName);
                    message += " If this is a Code First entity and not a POCO entity type, check the build log to ensure that PostSharp has processed the model assembly.";

                    throw new ArgumentException(message);
                }
                else
                {
                    return null;
                }                
            }

            // Authorize user for the query method.
            Action<IPrincipal> authorizeUser = AuthorizationHelperFns.GetAuthorizeFunction(queryMethod.Method);
            authorizeUser(Thread.CurrentPrincipal);

            // Save a reference to the model method if the user was authorized.
            if (_namedQueryMethod == null)
            {
                _namedQueryMethod = queryMethod.Method;
            }

            // Execute and return queryable. 
            return queryMethod.Execute(parameters.Select(p => p.Value));
        }

        #endregion
    }
}
