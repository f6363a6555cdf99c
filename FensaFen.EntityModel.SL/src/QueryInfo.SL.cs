/*
 * Describes how a query's results may be treated by storing a QueryClassification flag set and
 * exposing one boolean test for each of three flags. The default constructor picks Mergeable only.
 * The three-boolean constructor turns its options into a cumulative classification.
 */
using System;
using System.Runtime.Serialization;
namespace FensaFen.EntityModel
{
    [DataContract]
    public class QueryInfo
    {
        public QueryInfo() : this(QueryClassification.Mergeable) {
        }
        public QueryInfo(QueryClassification classification) {
            QueryClassification = classification;
        }

        public QueryInfo(Boolean isMergeable, 
          Boolean isQueryCachable, 
          Boolean isGhostable) {

          // Each option counts only when every earlier one is true. For example, (false, true,
          // true) gives NotMergeable, and (true, false, true) gives Mergeable alone, without
          // Ghostable.
          if (!isMergeable) {
              QueryClassification = QueryClassification.NotMergeable;
          } else if (!isQueryCachable) {
              QueryClassification = QueryClassification.Mergeable;
          } else if (!isGhostable) {
              QueryClassification = QueryClassification.Mergeable | QueryClassification.QueryCacheable;
          } else {
              QueryClassification = QueryClassification.Mergeable | QueryClassification.QueryCacheable | QueryClassification.Ghostable;
          }
        }

        private QueryClassification _queryClassification;
        [DataMember]
        public QueryClassification QueryClassification {
            get { return _queryClassification;  }
            set { _queryClassification = value; }
        }

        /// <summary>
        /// Each test is true when its flag bit is set in the stored value. For example, Mergeable |
        /// QueryCacheable makes the mergeable and cacheable tests true and the ghostable test
        /// false.
        /// </summary>
        public bool IsQueryMergeable { get { return (QueryClassification & QueryClassification.Mergeable) > 0; } }

        public bool IsQueryCacheable { get { return (QueryClassification & QueryClassification.QueryCacheable) > 0; } }

        public bool IsQueryGhostable { get { return (QueryClassification & QueryClassification.Ghostable) > 0; } }
    }
}
