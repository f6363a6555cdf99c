using System.Collections;


namespace FensaFen.Persistence.Rdb {

  /// <summary>
  /// Defines a relationship between two RDB Tables. The typical relationship
  /// is between a parent Table and a child Table.
  /// </summary>
  /// <remarks>A parent/child relation is defined by two columns and how they are related.
  /// The common scenario is having a primary key being related to a foreign key. This
  /// would be the parent to child relationship.</remarks>
  [System.Obsolete("Use EntityRelation")]
  public class RdbRelation : FensaFen.Persistence.EntityRelation {

    /// <overloads>Overloaded. Initializes a new instance of the RdbRelation class.</overloads>
    /// <summary>
    /// Constructs an EntityRelation from a parent RdbColumn and a child RdbColumn.  If
    /// pCreateConstraint is true a ForeignKeyConstraint is created.
    /// </summary>
    /// <param name="pParentColumn">The parent Table column.</param>
    /// <param name="pChildColumn">The child Table column.</param>
    /// <param name="pCreateConstraint">True to setup a ForeignKeyConstraint.</param>
    public RdbRelation(RdbColumn pParentColumn, RdbColumn pChildColumn, bool pCreateConstraint)
      : base(pParentColumn, pChildColumn, pCreateConstraint) { }

    /// <summary>
    /// Constructs an EntityRelation from a parent RdbColumn and a child RdbColumn.
    /// </summary>
    /// <param name="pParentColumn">The parent Table column.</param>
    /// <param name="pChildColumn">The child Table column.</param>
    public RdbRelation(RdbColumn pParentColumn, RdbColumn pChildColumn)
      : base(pParentColumn, pChildColumn) { }

    /// <summary>
    /// Constructs an EntityRelation from an IList of parent and child RdbColumns.
    /// The pParentColumns and pChildColumns parameters are corresponding relationships.  That is the
    /// column in pParentColumns[0] is related to pChildColumns[0].  If
    /// pCreateConstraint is true a ForeignKeyConstraint is created.
    /// </summary>
    /// <param name="pParentColumns">The parent Table RdbColumns IList.</param>
    /// <param name="pChildColumns">The child Table RdbColumns IList.</param>
    /// <param name="pCreateConstraint">True to setup a ForeignKeyConstraint.</param>
    public RdbRelation(IList pParentColumns, IList pChildColumns, bool pCreateConstraint)
      : base(pParentColumns, pChildColumns, pCreateConstraint) { }

  }
}
