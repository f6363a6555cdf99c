/*
 * Holds a list of query results that starts with exactly one result, paired with the query's
 * classification info. It flattens entities across every result in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace FensaFen.EntityModel
{
    [DataContract]
    public class DataQueryResultCollection
    {
        public DataQueryResultCollection(DataQueryResult result) : this(result, new QueryInfo()) {
        }
        public DataQueryResultCollection(DataQueryResult result, QueryInfo queryInfo) {
            // A null info falls back to a default QueryInfo classified as Mergeable only, so
            // QueryInfo is set right after construction.
            if (queryInfo == null) queryInfo = new QueryInfo();
            Results = new List<DataQueryResult>();
            Results.Add(result);
            QueryInfo = queryInfo;
        }

        [DataMember]
        public List<DataQueryResult> Results { get; set; }

        public IEnumerable<Object> GetEntities() {
            return Results.SelectMany(r => r.GetEntities());
        }

        [DataMember]
        public QueryInfo QueryInfo { get; set; }
    }
}
