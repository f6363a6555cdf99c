using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// A container holding both an ESQL statement and an associated 
  /// list of query parameters.
  /// </summary>
  [DataContract]
  public class ParameterizedEsql
  {
    /// <summary>
    /// An empty parameterized ESQL.
    /// </summary>
    public static ParameterizedEsql Empty = new ParameterizedEsql(String.Empty);

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="paramEsql">The <see cref="ParameterizedEsql" /> to copy.</param>
    public ParameterizedEsql(ParameterizedEsql paramEsql)
    {
      this.Esql = paramEsql.Esql;
      this.QueryParameters = new List<QueryParameter>(paramEsql.QueryParameters);
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="esql">An Esql string with no parameters.</param>
    public ParameterizedEsql(string esql)
    {
      // A null esql throws here. Trimming means statements that differ only in outer whitespace
      // compare equal.
      this.Esql = esql.Trim();
      this.QueryParameters = new List<QueryParameter>();
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="esql">An Esql string.</param>
    /// <param name="parameter">A <see cref="QueryParameter" />.</param>
    public ParameterizedEsql(string esql, QueryParameter parameter)
      : this(esql)
    {
      if (parameter != null)
      {
        this.QueryParameters.Add(parameter);
      }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="esql">An Esql string.</param>
    /// <param name="parameters">An enumeration of <see cref="QueryParameter" />s.</param>
    public ParameterizedEsql(string esql, IEnumerable<QueryParameter> parameters)
      : this(esql)
    {
      // A null enumeration or array throws in AddRange, unlike the single-parameter constructor,
      // which skips null.
      this.QueryParameters.AddRange(parameters);
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="esql">An Esql string.</param>
    /// <param name="parameters">A params array of <see cref="QueryParameter" />s.</param>
    public ParameterizedEsql(string esql, params QueryParameter[] parameters)
      : this(esql)
    {
      this.QueryParameters.AddRange(parameters);
    }
    
    /// <summary>
    /// Gets the ESQL statement.
    /// </summary>
    /// <value>The ESQL.</value>
    [DataMember]
    public string Esql { get; internal set; }

    /// <summary>
    /// Gets the query parameters.
    /// </summary>
    /// <value>The parameters.</value>
    public ICollection<QueryParameter> Parameters
    {
      // Callers get a read-only wrapper. Only internal code and serialization change the list.
      get { return this.QueryParameters.AsReadOnly(); }
    }

    /// <summary>
    /// This is the serialized member; Parameters itself is not a DataMember.
    /// </summary>
    [DataMember]
    internal List<QueryParameter> QueryParameters { get; set; }

    /// <summary>
    /// Returns whether this object is equal to another object of the same type.
    /// Compares both the ESQL and the ordered collection of <see cref="QueryParameter" />s
    /// to determine equality.
    /// </summary>
    /// <param name="pObject">The p object.</param>
    /// <returns></returns>
    public override bool Equals(Object pObject)
    {
      ParameterizedEsql esql = pObject as ParameterizedEsql;
      if (esql == null)
      {
        return false;
      }
      if (esql.Esql != this.Esql)
      {
        return false;
      }
      // Parameter order matters to equality: the same parameters in a different order are not
      // equal.
      if (!esql.QueryParameters.SequenceEqual(this.QueryParameters))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the hashcode for this object which is computed by combining all of the
    /// component hashcode values.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      // Summing the parameter hashes ignores their order, which still agrees with the stricter
      // Equals. Equal objects always hash the same.
      return
          this.Esql.GetHashCode() ^
          this.QueryParameters.Aggregate(0, (h, p) => unchecked(h + p.GetHashCode()));
          
    }

    /// <summary>
    /// Returns a user friendly description of this instance.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      return ToStringCore();
    }

    private string ToStringCore() {
      var esqlPrefix = "Esql: " + this.Esql;
      StringBuilder sb = null;
      foreach (var parameter in this.QueryParameters)
      {
        if (sb == null)
        {
          sb = new StringBuilder();
        }
        else {
          sb.Append(",");
        };
        sb.Append(parameter.Name);
        sb.Append("=");
        // A null parameter value appends nothing.
        sb.Append(parameter.Value);
      }
      if (sb == null)
      {
        return esqlPrefix;
      }
      else {
        return esqlPrefix + " Params: " + sb.ToString();
      }
    }
  }
}
