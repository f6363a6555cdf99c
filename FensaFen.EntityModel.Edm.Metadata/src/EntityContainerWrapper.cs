/*
 * Wraps one entity container and exposes its name, access level, entity sets, association sets and
 * function imports as wrapper objects that point back to this container. Entity sets and function
 * imports are built once on first read and kept as read-only lists, so repeated reads return the
 * same wrapper instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Core.Metadata.Edm;
using System.Collections.ObjectModel;
using System.Data.Entity.Core.Objects;

using FensaFen.CodeGen;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class EntityContainerWrapper : BaseMetadataWrapper {
    public EntityContainerWrapper(CsdlWrapper parent, EntityContainer container)
      : base(parent, container) {
    }

    public EntityContainer Value {
      get { return (EntityContainer)WrappedItem; }
    }

    public AccessType Accessibility {
      get { return MetadataHelper.GetTypeAccess(Value); }
    }

    public string Name {
      get { return Value.Name; }
    }

    private ReadOnlyCollection<EntitySetWrapper> _entitySets;
    public IEnumerable<EntitySetWrapper> EntitySets {
      get {
        // BaseEntitySets holds both entity sets and association sets, and OfType splits them so
        // that this property and AssociationSets each see only their own kind.
        if (_entitySets == null)
          _entitySets = Value.BaseEntitySets.OfType<EntitySet>().Select(es => new EntitySetWrapper(this, es)).ToList().AsReadOnly();
        return _entitySets;
      }
    }
    public IEnumerable<AssociationSetWrapper> AssociationSets
    {
      get {
        // Unlike EntitySets, this is not cached, so each read builds new wrapper instances.
        return Value.BaseEntitySets.OfType<AssociationSet>().Select(ass => new AssociationSetWrapper(this, ass)).ToList().AsReadOnly();
      }
    }

    private ReadOnlyCollection<EdmFunctionWrapper> _edmFunctions;
    public ReadOnlyCollection<EdmFunctionWrapper> EdmFunctions {
      get {
        if (_edmFunctions == null)
          _edmFunctions = Value.FunctionImports.Select(ef => new EdmFunctionWrapper(this, ef)).ToList().AsReadOnly();
        return _edmFunctions;
      }
    }
  }
}
