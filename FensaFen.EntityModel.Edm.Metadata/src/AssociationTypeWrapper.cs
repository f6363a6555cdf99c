/*
 * Wraps an association type and builds wrappers for its end members and referential constraints
 * the first time they are read, then keeps them in fields. ToEnd and FromEnd come from the first
 * referential constraint when there is one, otherwise from positions 0 and 1 of the end members.
 * Role1End and Role2End return those same ends. The multiplicity checks build on them: a list
 * association has at least one Many end, and many-to-many has two.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Collections.ObjectModel;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Provides access to all of the FensaFen annotation attributes on a AssociationType
  /// as well as its child properties.
  /// </summary>
  public class AssociationTypeWrapper : BaseMetadataWrapper {

    /// <summary>
    /// Filled on the first read of AssociationEndMembers; ToEnd and FromEnd index it directly.
    /// </summary>
    private ReadOnlyCollection<AssociationEndMemberWrapper> _endMembers;
    private List<ReferentialConstraintWrapper> _refConstraints;

    public AssociationTypeWrapper(CsdlWrapper parent, AssociationType assocType)
      : base(parent, assocType) {
    }


    public AssociationType Value {
      get {
        return (AssociationType)WrappedItem;
      }
    }

    public String Name {
      get { return this.Value.Name; }
    }

    public IEnumerable<AssociationEndMemberWrapper> AssociationEndMembers {
      get {
        if (_endMembers == null) {
          _endMembers = Value.AssociationEndMembers.Select(end => new AssociationEndMemberWrapper(this, end)).ToList().AsReadOnly();
        }
        return _endMembers;
      }
    }

    /// <summary>
    /// Only the first constraint is exposed, and the result is null when the type has none.
    /// </summary>
    public ReferentialConstraintWrapper ReferentialConstraint {
      get {
        if (_refConstraints == null) {
          _refConstraints = Value.ReferentialConstraints.Select(rc => new ReferentialConstraintWrapper(this, rc)).ToList();
        }
        return _refConstraints.FirstOrDefault();
      }
    }


    /// <summary>
    /// True only when neither end is Many, e.g. One to ZeroOrOne.
    /// </summary>
    public Boolean IsScalarAssociation {
      get { return !IsListAssociation; }
    }

    /// <summary>
    /// For example, One to Many gives true here and false for IsManyToManyAssociation.
    /// </summary>
    public Boolean IsListAssociation {
      get { return ToEnd.RelationshipMultiplicity == RelationshipMultiplicity.Many ||
                   FromEnd.RelationshipMultiplicity == RelationshipMultiplicity.Many; }
    }

    public Boolean IsManyToManyAssociation {
      get { return ToEnd.RelationshipMultiplicity == RelationshipMultiplicity.Many &&
                   FromEnd.RelationshipMultiplicity == RelationshipMultiplicity.Many; }
    }

    public AssociationEndMemberWrapper ToEnd {
      get {
        if (ReferentialConstraint != null) {
          return ReferentialConstraint.ToAssociationEndMember;
        } else {
          // Reading the property fills _endMembers; without this line the field can still be null
          // when it is indexed.
          var x = this.AssociationEndMembers;
          return _endMembers[0];
        }
      }
    }

    /// <summary>
    /// Alias of ToEnd.
    /// </summary>
    public AssociationEndMemberWrapper Role1End {
      get { return ToEnd; }
    }

    public AssociationEndMemberWrapper Role2End {
      get { return FromEnd; }
    }

    public AssociationEndMemberWrapper FromEnd {
      get {
        if (ReferentialConstraint != null) {
          return ReferentialConstraint.FromAssociationEndMember;
        } else {
          var x = this.AssociationEndMembers;
          // Index 1 requires at least two end members; the read above fills the cache first.
          return _endMembers[1];
        }
      }
    }

  }
}
