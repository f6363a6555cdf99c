namespace FensaFen.Persistence {
  using System;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// This attribute is used to identify a relation property on a business object that
  /// wraps an Entity.
  /// </summary>
  [SuppressMessage("Microsoft.Design", "CA1019:DefineAccessorsForAttributeArguments", Justification = "RelationName is read-only so it cannot be set via the constructor.")]
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class RelationPropertyAttribute : Attribute {

    /// <summary>
    /// Both values are set only through the constructor and cannot be changed afterwards.
    /// </summary>
    string mRelationName;
    /// <summary>
    /// Chooses which side of the named relation the property navigates from.
    /// </summary>
    QueryDirection mQueryDirection;

    /// <summary>
    /// This <see cref="Persistence.EntityRelationLink.RelationName"/> to be used by this Relation property.
    /// Relation properties are used to obtain entities associated through the specified Relationship.
    /// </summary>
    public string RelationName {
      get { return mRelationName; }
    }

    /// <summary>
    /// This <see cref="QueryDirection"/> of the relationship for this Relation property.
    /// </summary>
    public QueryDirection QueryDirection {
      get { return mQueryDirection; }
    }

    /// <summary>
    /// Constructs a <see cref="RelationPropertyAttribute"/>.
    /// </summary>
    public RelationPropertyAttribute(string pRelationName, QueryDirection pQueryDirection) {
      mRelationName = pRelationName;
      mQueryDirection = pQueryDirection;
    }
  }
}
