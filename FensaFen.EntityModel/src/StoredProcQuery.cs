using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Linq;
using System.Text;
namespace FensaFen.EntityModel
{
    /// <summary>
    /// Query class for specifying Stored procedure calls.
    /// </summary>
    public class StoredProcQuery : IUntypedEntityQuery
    {
        /// <summary>
        /// Creates a StoredProcQuery with the specified return type.
        /// </summary>
        /// <param name="returnType">Return type for the stored procedure.</param>
        public StoredProcQuery(Type returnType) : this(returnType, string.Empty) { }

        /// <summary>
        /// Passes a null parameter array, which the main constructor treats the same as no
        /// parameters.
        /// </summary>
        public StoredProcQuery(Type returnType, string procedureName) : this(returnType, procedureName, null) { }

        public StoredProcQuery(Type returnType, string procedureName, params QueryParameter[] inParameters)
          : this(null, returnType, procedureName, inParameters)
        { }

        public StoredProcQuery(EntityManager manager, Type returnType, string procedureName, params QueryParameter[] inParameters)
        {
            ElementType = returnType;
            // Null and void are allowed as return types; anything else must be a primitive
            // (nullable primitives included), an IEntity or an IComplexObject.
            if (returnType != typeof(void) &&
                returnType != null &&
                !TypeFns.IsPredefinedType(TypeFns.GetNonNullableType(returnType)) &&
                !TypeFns.IsCompatibleWith(returnType, typeof(IEntity)) &&
                !TypeFns.IsCompatibleWith(returnType, typeof(IComplexObject)))
            {
                throw new Exception("For a StoredProcQuery you must specify a ReturnType that is either a primitive type or that implements either IEntity or IComplexObject");
            }

            ProcedureName = procedureName;
            // The list is always created here, so Parameters is never null unless a caller assigns
            // null through the setter.
            _parameters = new List<QueryParameter>();
            if (inParameters != null)
            {
                _parameters.AddRange(inParameters);
            }

            // A null manager leaves EntityManager unset rather than overwriting it.
            if (manager != null)
                this.EntityManager = manager;
            
        }
        public string ProcedureName { get; set; }

        public string DataSourceKeyName { get; set; }

        private List<QueryParameter> _parameters;
        public List<QueryParameter> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Provides custom information to identify the current query.
        /// </summary>
        public object Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a Deep copy of the target StoredProcQuery.
        /// </summary>
        /// <returns>a deep copy of the current stored procedure query.</returns>
        public virtual object Clone()
        {
            // ElementType, ProcedureName, Parameters, EntityManager, DataSourceKeyName and
            // CommandTimeout are copied; Tag and QueryStrategy keep their defaults on the clone.
            StoredProcQuery sqry = new StoredProcQuery(this.ElementType, this.ProcedureName);
            foreach (QueryParameter param in this.Parameters)
            {
                // Each parameter is rebuilt, so changing a clone's parameter list or parameter
                // values does not touch the source query.
                QueryParameter pclone = new QueryParameter(param.Name, param.ParameterType);
                pclone.Value = param.Value;
                sqry.Parameters.Add(pclone);
            }

            sqry.EntityManager = this.EntityManager;
            sqry.DataSourceKeyName = this.DataSourceKeyName;
            sqry.CommandTimeout = this.CommandTimeout;

            return sqry;
        }

        /// <summary>
        /// Currently unsupported. Could be used as the type used by the Query client for building a query.
        /// </summary>
        public Type QueryableType
        {
            get;
            private set;
        }

      /// <summary>
      /// Specify the return type of the query such as typeof(Customer) or typeof(void).
      /// </summary>
      public Type ElementType
      {
        get;
        private set;
      }

      /// <summary>
      /// Defaults to DataSourceOnly because the setter rejects any other fetch strategy.
      /// </summary>
      private QueryStrategy _queryStrategy = QueryStrategy.DataSourceOnly;
      /// <summary>
      /// Specify the <see cref="QueryStrategy"/> to use when executing a given query. 
      /// </summary>
      public QueryStrategy QueryStrategy
      {
          get { return _queryStrategy; }
          set
          {
              // Assigning null is ignored and keeps the current strategy.
              if (value == null)
              {
                  return;
              }

              // A stored procedure call always goes to the data source, so any cache-based fetch
              // strategy throws here.
              if (value.FetchStrategy != FetchStrategy.DataSourceOnly)
              {
                  throw new FensaFenException("FetchStrategy for StoredProcQuery must be DatasourceOnly");
              }

              _queryStrategy = value;
          }
      }

      public EntityManager EntityManager
      {
        get;
        set;
      }

      /// <summary>
      /// Get or set timeout in seconds for sql command (typically stored procedures)
      /// </summary>
      public int CommandTimeout { get; set; }

      public IEntityFinder CreateFinder(EntityManager manager)
      {
        return new StoredProcFinder(manager, this);
      }

        #region Equals and GetHashCode overrides

        /// <summary>
        /// Override Equals to provide structural equivalancy
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            StoredProcQuery otherQuery = obj as StoredProcQuery;
            if (otherQuery == null)
            {
                return false;
            }

            // Equality covers return type, procedure name and parameters in order; Tag, timeout,
            // strategy and data source key do not take part.
            if (otherQuery.ElementType != this.ElementType)
            {
                return false;
            }

            if (otherQuery.ProcedureName != this.ProcedureName)
            {
                return false;
            }

            if (!otherQuery.Parameters.SequenceEqual(this.Parameters))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Override GetHashCode for structural equivalancy
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
          // A null ElementType or ProcedureName contributes zero to the hash.
          return (ElementType == null ? 0 : ElementType.GetHashCode()) ^
                 (ProcedureName == null ? 0 : ProcedureName.GetHashCode()) ^
                 this.Parameters.GetAggregateHashCode();

        }
        #endregion

        public override string ToString()
        {
            var sbuilder = new StringBuilder();
            sbuilder.Append("StoredProcQuery: [");
            // A null ElementType prints as "void", e.g. "StoredProcQuery: [void ] MyProc".
            if (ElementType == null)
            {
                sbuilder.Append("void ");
            }
            else
            {
                sbuilder.Append(ElementType.Name);
            }
            sbuilder.Append("] ");
            sbuilder.Append(ProcedureName);
            return sbuilder.ToString();
        }
    }
}
