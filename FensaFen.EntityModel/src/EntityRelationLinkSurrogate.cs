/*
 * Serializes an EntityRelationLink as its from-role entity type and its to-role relation property
 * name, and on the receiving side rebuilds the link lazily from those two values.
 */
using System;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract(Namespace=DataContractNamespaces.NameSpace2009V1)]
  internal class EntityRelationLinkSurrogate {

    private EntityRelationLink _link;
    private Type _entityType;
    private String _relationPropertyName;

    internal EntityRelationLinkSurrogate(EntityRelationLink link) {
      _link = link;
    }

    internal EntityRelationLink ToEntityRelationLink() {
      if (_link == null) {
          // Relations for the type's assembly are registered first so that the lookup by type and
          // property name can find the link.
          EntityMetadataStore.Instance.InitializeEntityRelations(_entityType.Assembly);
        _link = EntityMetadataStore.Instance.GetEntityRelationLink(_entityType, _relationPropertyName);
      }
      return _link;
    }

    [DataMember(Name = "enp")]
    public ITypeWrapper FromEntityType {
        get { return _link.FromRole.EntityType.CreateTypeWrapper(); }
        set { _entityType = value.Type; }
    }


    [DataMember(Name = "rp")]
    public string RelationPropertyName{
      get { return _link.ToRole.RelationPropertyName; }
      set { _relationPropertyName = value; }
    }

  }
}
