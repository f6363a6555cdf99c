using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace FensaFen.EntityModel {
  [DataContract]
  public class ParameterizedEsql {
    /// <summary>
    /// Shared static field that can be reassigned, so callers should not expect it to keep holding
    /// the empty query.
    /// </summary>
    public static ParameterizedEsql Empty = new ParameterizedEsql(string.Empty);
    /// <summary>
    /// Copy constructor. The parameter list is copied, so later adds to either instance do not
    /// affect the other.
    /// </summary>
    public ParameterizedEsql(ParameterizedEsql paramEsql) {
      this.Esql = paramEsql.Esql;
      this.QueryParameters = new List<QueryParameter>(paramEsql.QueryParameters);
    }
    public ParameterizedEsql(String esql) {
      // Trim throws on a null string, so every constructor that chains here needs a non-null esql.
      this.Esql = esql.Trim();
      this.QueryParameters = new List<QueryParameter>();
    }

    public ParameterizedEsql(string esql, QueryParameter parameter)
      : this(esql) {
      if (parameter != null) {
        this.QueryParameters.Add(parameter);
      }
    }

    public ParameterizedEsql(string esql, IEnumerable<QueryParameter> parameters)
      : this(esql) {
      // AddRange throws on a null sequence, unlike the single-parameter overload, which ignores
      // null.
      QueryParameters.AddRange(parameters);
    }

    public ParameterizedEsql(string esql, params QueryParameter[] parameters) : this(esql) {
      QueryParameters.AddRange(parameters);
    }

    /// <summary>
    /// The ESQL statement ready for execution.  This ESQL is composed from the LINQ query, and has parameter placeholders (@p0, @p1, ...)
    /// inplace of the query parameters.
    /// </summary>
    [DataMember]
    public String Esql { get; internal set; }

    /// <summary>
    /// The set of QueryParameters that are bound to the placeholders in <see cref="Esql"/>.
    /// </summary>
    public ICollection<QueryParameter> Parameters {
      // Read-only view, so outside callers cannot add parameters; only internal code can, through
      // QueryParameters.
      get { return this.QueryParameters.AsReadOnly(); }
    }

    [DataMember]
    internal List<QueryParameter> QueryParameters { get; set; }
 
    public override bool Equals(object pObject) {
      var parameterizedEsql = pObject as ParameterizedEsql;
      if (parameterizedEsql == null) {
        return false;
      }

      if (parameterizedEsql.Esql != this.Esql) {
        return false;
      }

      // Parameter order counts: the same parameters in a different order are not equal.
      return parameterizedEsql.QueryParameters.SequenceEqual(this.QueryParameters);
    }

    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <remarks>
    /// <para><b>Notes to Inheritors:</b> It is important that subclasses override this method (and Equals) in order to ensure that 
    /// items can be stored correctly in hash tables.  The hash code should make a best effort to determine if the internal state of
    /// the object is identical.  Since this internal state is not available, this is a "best-effort" assumption.  Implemention can
    /// be as simple as the implementation for this method, which just XOR's the hashcodes of the container.  Subclasses should strive
    /// to meet the iff rule identified for Equals.</para>
    /// </remarks>
    /// <returns>
    /// A hash code for the current 
    /// <see cref="T:System.Object"/>.
    /// </returns>
    public override int GetHashCode() {
      // Summing the parameter hashes ignores order, so two instances that Equals treats as
      // different can share a hash, which is allowed. The sum is unchecked, so it wraps
      // when the parameter hashes add up past the int range.
      return Esql.GetHashCode() ^ QueryParameters.Aggregate(0, (h, p) => unchecked(h + p.GetHashCode()));
    }

    /// <summary>
    /// Provides a text representation of this instance.
    /// </summary>
    /// <returns>
    /// Text representation of this instance.
    /// </returns>
    /// <remarks>
    /// This method is used (as opposed to using <c>GetType</c>) so that subclasses can be extended in a proper fashion (id est, they
    /// can override and include a call to the base class with their subclass-specific information).
    /// </remarks>
    public override string ToString() {
      var esqlDesc = "Esql: " + Esql;
      StringBuilder paramDesc = null;
      foreach (var qp in QueryParameters) {
        if (paramDesc == null) {
          paramDesc = new StringBuilder();
        } else {
          paramDesc.Append(",");
        }
        paramDesc.Append(qp.Name);
        paramDesc.Append("=");
        paramDesc.Append(qp.Value);
      }
      // With no parameters the text is only the "Esql: ..." part.
      if (paramDesc == null) return esqlDesc;
      return esqlDesc + " Params: " + paramDesc.ToString();
    }
  }
}
