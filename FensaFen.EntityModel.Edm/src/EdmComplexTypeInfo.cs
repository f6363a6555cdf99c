/*
 * Builds and caches a compiled delegate that copies an instance of the mapped client type into a
 * new instance of that type. The delegate is compiled on the first call to ToClientClrType and
 * reused afterwards. Its body creates the type with a parameterless constructor and assigns each
 * ComplexType member from the same-named property of the source. Nested complex members are copied
 * recursively as new objects.
 */
namespace FensaFen.EntityModel.Edm {
  using System;
  using System.Collections.Generic;
  using System.Data.Common;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Linq;
  using System.Linq.Expressions;
  
  /// <summary>
  /// Type information abstraction used by FensaFen to map from an EF EdmComplexType on to the mapped ClientType
  /// </summary>
  public class EdmComplexTypeInfo : EdmStructuralInfo {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="complexType">EDM ComplexType</param>
    /// <param name="key">Edm key used to find the ComplexType</param>
    public EdmComplexTypeInfo(ComplexType complexType, EdmKey key)
      : base(complexType, key) {
    }

    #region Complex Query fns

    /// <summary>
    /// Maps an object on the server (EdmEntity) to the associated complex client type (not an Entity)
    /// </summary>
    /// <param name="clientClrObject">Corresponding EdmEntity object</param>
    /// <returns></returns>
    public object ToClientClrType(object clientClrObject) {

      // The delegate casts its argument to ClientClrType, so an object of another type raises
      // InvalidCastException, and a null argument raises NullReferenceException once a property is
      // read.
      return ConstructorFunc(clientClrObject);
    }

    #endregion


    #region complex ctor method
    private Func<object, object> _constructorFunc;

    private Func<object, object> ConstructorFunc {
      get {
        // The lock makes concurrent first callers compile the delegate only once; compiling is the
        // costly step, so later calls only return the cached field.
        lock (this) {
          if (_constructorFunc == null) {
            _constructorFunc = BuildConstructorFunc();
          }
        }
        return _constructorFunc;
      }
    }

    private Func<object, object> BuildConstructorFunc() {
      var clientType = ClientClrType;
      var p0 = Expression.Parameter(typeof(object), "p0");
      var genericExpression = Expression.Convert(p0, clientType);
      var bodyExpression = BuildMemberInitExpression(this, genericExpression);
      var converter = Expression.Lambda(Expression.Convert(bodyExpression, typeof(object)), p0);
      return (Func<object, object>)converter.Compile();
    }

    private static MemberInitExpression BuildMemberInitExpression(EdmComplexTypeInfo info, Expression sourceExpression) {
      var type = info.ClientClrType;
      var clientProps = info.ClientMetadata.EntityProperties;

      var bindings = BuildBindingExpressions(info, sourceExpression);

      // Expression.New(Type) needs a parameterless constructor, and MemberInit enumerates the
      // lazily yielded bindings at this point.
      var newExpr = Expression.New(type);
      var memberInitExpr = Expression.MemberInit(newExpr, bindings);
      return memberInitExpr;
    }

    private static IEnumerable<MemberBinding> BuildBindingExpressions(EdmComplexTypeInfo info, Expression sourceExpression) {
      var clientProps = info.ClientClrType.GetProperties();
      foreach (var mem in info.ComplexType.Members) {
        // First throws InvalidOperationException when the client type has no property with the
        // member's name, so every EDM member needs a same-named client property.
        var pi = clientProps.First(p => p.Name == mem.Name);

        var pe = Expression.Property(sourceExpression, pi);
        // A complex member gets its own member-init, built from its type info with this property
        // access as source, e.g. a member Address becomes new Address { ... } read from
        // source.Address.
        if (mem.TypeUsage.EdmType is ComplexType) {
          var subInfo = EdmMetadataHelper.Instance.GetComplexTypeInfo((ComplexType)mem.TypeUsage.EdmType);
          var subMi = EdmComplexTypeInfo.BuildMemberInitExpression(subInfo, pe);
          var mb = Expression.Bind(pi, subMi);
          yield return mb;
        } else {
          var mb = Expression.Bind(pi, pe);
          yield return mb;
        }
      }
    }
    

    #endregion

    #region other private fns
    private enum ConversionDirection {
      ToClient,
      ToEdm
    }

    /// <summary>
    /// ComplexType for this EdmComplexTypeInfo
    /// </summary>
    public ComplexType ComplexType {
      get {
        return StructuralType as ComplexType;
      }
    }

    #endregion
  }
}
