namespace FensaFen.Linq {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Runtime;
  using System.Runtime.Serialization;
  using FensaFen.Core;

  /// <summary>
  /// Block represent a <see cref="NewExpression" />
  /// </summary>
  [DataContract]
  public class NewExpressionBlock : ExpressionBlock {
    internal NewExpressionBlock(SerializedExpression context, NewExpression ne,
        List<ExpressionBlock> exprBlocks)
      : base(context, ne) {

      Constructor = TranslateConstructor(ne.Constructor);
      ExpressionBlocks = exprBlocks;

      // If no node in this subtree was translated, no translated form is built.
      if (WasTranslated || ExpressionBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(()
          => Expression.New(Constructor, ExpressionBlocks.Select(b => b.TranslatedExpression)));
      }
    }


    /// <summary>
    /// Return a <c>NewExpression</c> whose <see cref="ConstructorInfo" /> is <see cref="Constructor" />
    /// and whose Arguments are all expressions derived from their respective <see cref="ExpressionBlock" />.
    /// </summary>
    public override Expression ToExpression() {
      // Context is pushed to every argument before the lazy Select below is enumerated.
      ExpressionBlocks.ForEach(b => b.Context = Context);
      var exprBlocks = ExpressionBlocks.Select(b => b.ToExpression());
      // if its a dynamic type - we still must used the 'normal' constructor
      // so we create a new instance, init, and then return it.
      if (Constructor.GetParameters().Length > 0 &&
          DynamicTypeInfo.IsDynamicType(Constructor.DeclaringType)) {
        // A dynamic type is rebuilt through its parameterless constructor plus property bindings,
        // so the type must declare that constructor.
        var emptyConstructor = Constructor.DeclaringType.GetConstructor(new Type[0]);
        var dynamicProps = GetDynamicTypeProperties(Constructor.DeclaringType);
        // Zip pairs properties and arguments by position and stops at the shorter list, so
        // PropertyNames order must match the constructor argument order.
        var propAssignments = dynamicProps.Zip(exprBlocks,
          (m, e) => Expression.Bind(m, e));
        return GetExpression(()
          => Expression.MemberInit(
              Expression.New(emptyConstructor),
              propAssignments.Cast<MemberBinding>()));
      }
      return GetExpression(() => Expression.New(Constructor, exprBlocks));
    }
    private IEnumerable<PropertyInfo> GetDynamicTypeProperties(Type dynamicType) {
      // The lookup goes by the type's Name only, not its full name.
      var dynamicTypeInfo = DynamicTypeInfo.FindByDynamicTypeName(dynamicType.Name);
      var propInfos = dynamicTypeInfo.PropertyNames.Select(p => dynamicType.GetProperty(p));
      return propInfos;
    }

    /// <summary>
    /// The Constructor for the <see cref="NewExpression" />
    /// </summary>
    public ConstructorInfo Constructor { get; set; }
    /// <summary>
    /// Serializable <see cref="IConstructorInfoWrapper" /> for the <see cref="Constructor" />
    /// </summary>
    [DataMember]
    public IConstructorInfoWrapper ConstructorInfoWrapper {
      get { return WrapperInfoFns.CreateConstructorInfoWrapper(Constructor); }
      // Setting the wrapper replaces Constructor, which is how deserialization restores a member
      // that is not a data member itself.
      set { Constructor = value.ConstructorInfo; }
    }

    /// <summary>
    /// The arguments for the constructor.
    /// </summary>
    [DataMember]
    public List<ExpressionBlock> ExpressionBlocks { get; protected set; }

    /// <summary>
    /// Test two instances of this ExpressionBlock for equivalence.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>Whether the two objects are equivalent</returns>
    public override bool Equals(object obj) {
      if (obj == this) { return true; }
      var block = obj as NewExpressionBlock;
      if (block == null) { return false; }

      if (!Equals(Constructor, block.Constructor)) { return false; }
      if (!ExpressionBlocks.SequenceEqual(block.ExpressionBlocks)) { return false; }

      return base.Equals(obj);
    }

    /// <summary>
    /// Returns a <see cref="int" /> containing the hash value of this instance.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
