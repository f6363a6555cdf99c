/*
 * Wraps one function parameter of the EDM model and reports its name, whether its type is
 * primitive and whether that primitive maps to a CLR value type.
 */
using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Here there be FunctionParameterWrapper.
  /// </summary>
  public class FunctionParameterWrapper  : BaseMetadataWrapper {

    public FunctionParameterWrapper(EdmFunctionWrapper parent, FunctionParameter parameter) : base(parent, parameter) {
    }

    public FunctionParameter Value {
      get { return (FunctionParameter)WrappedItem; }
    }

    public string Name {
      get { return Value.Name; }
    }

    public bool IsPrimitiveName {
      get {
        return ((Value.TypeUsage.EdmType is PrimitiveType));
      }
    }

    public bool IsValueType {
      get {
        // Int32 maps to System.Int32 and gives true. String gives false. Any non-primitive type
        // gives false.
        var pt = Value.TypeUsage.EdmType as PrimitiveType;
        if (pt == null) return false;
        return pt.ClrEquivalentType.IsValueType;
      }
    }

  }
}
