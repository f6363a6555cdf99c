/*
 * Serializable block for a list of values of one primitive type. The constructor builds Values
 * with DataBlockFns.MakeResultList from the given sequence. Resolve returns Values as the same
 * instance unless it is an object[], which it runs through MakeResultList again against
 * PrimitiveType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  [DataContract]
  internal class PrimitivesDataBlock : BaseDataBlock {
    public PrimitivesDataBlock(IEnumerable values, Type primitiveType) {
      PrimitiveType = primitiveType;
      Values = DataBlockFns.MakeResultList(PrimitiveType, values, true);
    }

    public override object Resolve(EntityQueryResult helper) {
      // Values can be replaced through its public setter or by deserialization; an object[] is
      // rebuilt as a result list of PrimitiveType.
      if (Values is object[]) {
        var list = DataBlockFns.MakeResultList(PrimitiveType, Values, true);
        return list;
      } else {
        return Values;
      }
    }

    #region IPrimitivesDataBlock Members

    public Type PrimitiveType { get; private set; }

    [DataMember]
    // From an incoming serialization standpoint, this should be handled via custom
    // x-object building so ignore here.
    public FensaFen.Core.ITypeWrapper PrimitiveTypeWrapper {
      get {
        return FensaFen.Core.WrapperFns.CreateTypeWrapper(PrimitiveType);
      }
      set {
        PrimitiveType = value.Type; 
      }
    }

    [DataMember]
    public IList Values { get; set; }

    #endregion
  }
}
