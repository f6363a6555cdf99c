/*
 * Exposes an Entity Framework referential constraint through wrapper objects: its two association
 * ends, their entity types, and the property lists on each side. Every getter builds new wrappers
 * on each access, so repeated reads give distinct instances rather than cached ones.
 */
using FensaFen.Core;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class ReferentialConstraintWrapper : BaseMetadataWrapper {

    public ReferentialConstraintWrapper(AssociationTypeWrapper parent, ReferentialConstraint refConstraint) : base(parent, refConstraint) { }

    public ReferentialConstraint Value {
      get { return (ReferentialConstraint)WrappedItem; }
    }

    public EntityTypeWrapper FromEntityType {
      get { return new EntityTypeWrapper(Csdl, Value.FromRole.GetEntityType()); }
    }

    public AssociationEndMemberWrapper FromAssociationEndMember {
      // The cast holds only while Parent is the AssociationTypeWrapper given to the constructor.
      get { return new AssociationEndMemberWrapper((AssociationTypeWrapper)Parent, (AssociationEndMember)Value.FromRole); }
    }

    public AssociationEndMemberWrapper ToAssociationEndMember {
      get { return new AssociationEndMemberWrapper((AssociationTypeWrapper)Parent, (AssociationEndMember)Value.ToRole); }
    }

    public EntityTypeWrapper ToEntityType {
      get { return new EntityTypeWrapper(Csdl, Value.ToRole.GetEntityType()); }
    }

    public IEnumerable<EdmPropertyWrapper> FromProperties {
      // FromEntityType is evaluated inside the lambda, so each property element gets its own new
      // entity type wrapper.
      get { return Value.FromProperties.Select(ep => new EdmPropertyWrapper(FromEntityType, ep)); }
    }

    public IEnumerable<EdmPropertyWrapper> ToProperties {
      get { return Value.ToProperties.Select(ep => new EdmPropertyWrapper(ToEntityType, ep)); }
    }
  }
}
