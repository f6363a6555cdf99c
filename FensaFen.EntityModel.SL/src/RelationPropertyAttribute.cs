/*
 * Tags a property or method with a relation name and a QueryDirection, both set by the constructor
 * and read-only afterward.
 */
using System;

namespace FensaFen.EntityModel {

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
  public sealed class RelationPropertyAttribute: Attribute {

    public RelationPropertyAttribute(string relationName, QueryDirection queryDirection) {
      this.RelationName = relationName;
      this.QueryDirection = queryDirection;
    }

    public string RelationName {
      get;
      private set;
    }
    public QueryDirection QueryDirection {
      get;
      private set;
    }

  }
}
