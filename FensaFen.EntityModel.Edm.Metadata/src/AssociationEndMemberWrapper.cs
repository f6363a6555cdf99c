/*
 * Wraps one end of an association whose parent is an AssociationTypeWrapper. EdmProperties
 * compares this end with the From end of the parent's first referential constraint to decide which
 * side's properties belong here.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {

  /// <summary>
  /// Provides access to all of the FensaFen annotation attributes on a AssociationEndMember
  /// as well as its child properties.
  /// </summary>
  public class AssociationEndMemberWrapper : BaseMetadataWrapper {

    public AssociationEndMemberWrapper(AssociationTypeWrapper parent, AssociationEndMember assocType)
      : base(parent, assocType) {
    }

    public AssociationEndMember Value {
      get {
        return (AssociationEndMember)WrappedItem;
      }
    }

    public EntityTypeWrapper EntityType {
      get {
        // A new wrapper is built on every read; its parent is the Csdl wrapper found by walking up
        // the Parent chain.
        return new EntityTypeWrapper(Csdl, Value.GetEntityType());
      }
    }

    public IEnumerable<EdmPropertyWrapper> EdmProperties {
      get {
        var parent = (AssociationTypeWrapper)Parent;
        // Equals compares wrapped items, so another wrapper around the same end still matches; any
        // other end gets ToProperties.
        if (parent.ReferentialConstraint.FromAssociationEndMember.Equals(this)) {
          return parent.ReferentialConstraint.FromProperties;
        } else {
          return parent.ReferentialConstraint.ToProperties;
        }
      }
    }

    public RelationshipMultiplicity RelationshipMultiplicity {
      get { return Value.RelationshipMultiplicity; }
    }

    public OperationAction DeleteBehavior {
      get { return Value.DeleteBehavior; }
    }
  }
}
