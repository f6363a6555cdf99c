/*
 * Serializable block for a single value of a known type; Resolve ignores the helper and returns
 * Value unchanged.
 */
using System;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  internal class PrimitiveDataBlock : BaseDataBlock {

    public PrimitiveDataBlock(object item, Type primitiveType) {
      PrimitiveType = primitiveType;
      Value = item;
    }

    public override object Resolve(EntityQueryResult helper) {
      return Value;
    }

    #region IPrimitiveDataBlock Members

    public Type PrimitiveType { get; private set; }

    [DataMember]
    // From an incoming serialization standpoint, this should be handled via custom
    // x-object building so ignore here.
    public ITypeWrapper PrimitiveTypeWrapper {
      // PrimitiveType is serialized through this type wrapper, and assigning a wrapper back
      // restores PrimitiveType from value.Type.
      get {
        return WrapperFns.CreateTypeWrapper(PrimitiveType);
      }
      set {
        PrimitiveType = value.Type; 
      }
    }

    [DataMember]
    public object Value { get; set; }

    [DataMember]
    internal bool RequiresListConversion { get; set; }

    #endregion
  }
}
