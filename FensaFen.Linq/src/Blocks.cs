/*
 * Turns LINQ expression nodes into data-contract blocks that can be serialized, and rebuilds
 * expressions from them. While a block is being built, it translates its types, constructors,
 * methods and members. Anonymous types are replaced by dynamic types from DynamicTypeInfo, which
 * are registered with the SerializedExpression context, and the block's WasTranslated is set. A
 * block whose own data or any child changed rebuilds TranslatedExpression, and ToExpression
 * rebuilds the whole tree after deserialization. Both paths share a per-context BlockMap cache
 * keyed on the blocks themselves, so each block's Equals and GetHashCode decide which blocks reuse
 * one built expression.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;

using FensaFen.Core;
using System.Linq;

namespace FensaFen.Linq {
  #region Abstract Classes
  /// <summary>
  /// The KnownType list lets DataContractSerializer accept these subclasses wherever an
  /// AbstractBlock is declared.
  /// </summary>
  [KnownType(typeof(MemberInfoWrapper))]
  [KnownType(typeof(MemberInfoWrapperDCS))]
  [KnownType(typeof(InitializerBlock))]
  [KnownType(typeof(MemberBindingBlock))]
  [KnownType(typeof(ExpressionBlock))]
  [DataContract]
  public abstract class AbstractBlock {

    /// <summary>
    /// The hash is taken once from itemToHash, which must not be null, and is never recomputed.
    /// </summary>
    protected AbstractBlock(SerializedExpression context, object itemToHash) {
      this.Context = context;
      this._hashCode = itemToHash.GetHashCode();
    }

    public SerializedExpression Context {
      get;
      protected internal set;
    }

    /// <summary>
    /// Whether translating this block (for example of anonymous types) changed its types, members or expression.
    /// </summary>
    public virtual bool WasTranslated {
      get;
      set;
    }


    #region translate helpers

    /// <summary>
    /// The lookup uses this block's GetHashCode and Equals, so another block with the same hash
    /// that compares equal gets the same item; a miss returns null.
    /// </summary>
    protected object GetCachedItem() {
      object item = null;
      if (this.Context.BlockMap.TryGetValue(this, out item)) {
        return item;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Overwrites any item already stored for an equal block.
    /// </summary>
    protected void SetCachedItem(object item) {
      this.Context.BlockMap[this] = item;

    }

    protected Type TranslateType(Type type) {
      DynamicTypeInfo typeInfo = null;
      return TranslateType(type, out typeInfo);
    }

    /// <summary>
    /// Generic arguments are translated first, recursively. The closed type is rebuilt only when at
    /// least one argument changed. The result is then replaced by its dynamic type if it is
    /// anonymous. typeInfo is set only in that last case, which lets callers tell a dynamic
    /// replacement from a re-closed generic.
    /// </summary>
    protected Type TranslateType(Type type, out DynamicTypeInfo typeInfo) {
      typeInfo = null;
      // A null type passes through unchanged, with typeInfo left null.
      if (type == null) return type;
      var tt = type;
      if (type.IsGenericType) {
        var ga = type.GetGenericArguments();
        var newTypes = ga.Select(t => TranslateType(t)).ToArray();
        if (!ga.SequenceEqual(newTypes)) {
          tt = type.GetGenericTypeDefinition().MakeGenericType(newTypes);
          this.WasTranslated = true;
        }
      }
      if (tt.IsAnonymousType(true)) {
        typeInfo = DynamicTypeInfo.FindOrCreate(tt);
        Context.AddDynamicTypeInfo(typeInfo);
        this.WasTranslated = true;
        return typeInfo.DynamicType;
      } else {
        return tt;
      }
    
    
     
    }


    /// <summary>
    /// Returns the same constructor when the declaring type is unchanged. A dynamic type uses its
    /// prepared constructor. Any other changed type is searched for a public instance constructor
    /// over the translated parameter types, and rc is null if none matches.
    /// </summary>
    public ConstructorInfo TranslateConstructor(ConstructorInfo constructor) {
      DynamicTypeInfo typeInfo = null;
      var type = TranslateType(constructor.DeclaringType, out typeInfo);
      if (type == constructor.DeclaringType) {
        return constructor;
      }

      ConstructorInfo rc;
      if (typeInfo == null) {
        var ps = constructor.GetParameters();
        var ts = ps.Select(p => TranslateType(p.ParameterType)).ToArray();
        rc = type.GetConstructor(ts);
      } else {
        rc = typeInfo.DynamicConstructor;
      }
      this.WasTranslated = true;
      return rc;
    }

    /// <summary>
    /// Generic methods are re-closed over translated type arguments, and their declaring type is
    /// left as is. Non-generic methods are looked up again by name and translated parameter types,
    /// but only when the declaring type became dynamic or a parameter type changed. A failed lookup
    /// throws FensaFenException.
    /// </summary>
    protected MethodInfo TranslateMethod(MethodInfo methodInfo) {
      if (methodInfo == null) {
        return null;
      }
      var mi = methodInfo;
      if (methodInfo.IsGenericMethod) {
        var ga = methodInfo.GetGenericArguments();
        var newTypes = ga.Select(t => TranslateType(t)).ToArray();
        if (!ga.SequenceEqual(newTypes)) {
          mi = methodInfo.GetGenericMethodDefinition().MakeGenericMethod(newTypes);
          if (mi == null) {
            throw new FensaFenException("Unable to construct a dynamic method for: " + methodInfo);
          }
          this.WasTranslated = true;
        }
      } else {
        DynamicTypeInfo typeInfo = null;
        var type = TranslateType(methodInfo.DeclaringType, out typeInfo);
        var ps = methodInfo.GetParameters().Select(p => p.ParameterType);
        var newTypes = ps.Select(t => TranslateType(t)).ToArray();
        if (typeInfo != null || !ps.SequenceEqual(newTypes)) {
          mi = type.GetMethod(methodInfo.Name, newTypes);
          if (mi == null) {
            throw new FensaFenException("Unable to construct a dynamic method for: " + methodInfo);
          }
          this.WasTranslated = true;
        }

      }
      return mi;
    }

    /// <summary>
    /// Finds the member by name on the translated declaring type. First throws if the dynamic type
    /// has no member with that name.
    /// </summary>
    public MemberInfo TranslateMember(MemberInfo memberInfo) {
      var dt = TranslateType(memberInfo.DeclaringType);
      if (dt != memberInfo.DeclaringType) {
        var mi = dt.GetMember(memberInfo.Name).First();
        // we don't expect multiple matches b/c anonymous type property names can't be overloaded.
        return mi;
      } else {
        return memberInfo;
      }
    }

    /// <summary>
    /// Returns the stored value, so the hash stays the same after a serialize round trip.
    /// </summary>
    public override int GetHashCode() {
      return this._hashCode;
    }






    #endregion

    #region shim related stuff


    int _hashCode;

    /// <summary>
    /// Serialized form of the hash; the setter restores it on deserialization so BlockMap lookups
    /// match the original blocks.
    /// </summary>
    [DataMember]
    public int InternalHashCode {
      get { return this._hashCode; }
      set { this._hashCode = value; }
    }

    #endregion

  }

  /// <summary>
  /// Registers every concrete expression block so child blocks declared as ExpressionBlock can be
  /// deserialized.
  /// </summary>
  [KnownType(typeof(MethodExpressionBlock))]
  [KnownType(typeof(UnaryExpressionBlock))]
  [KnownType(typeof(MethodCallExpressionBlock))]
  [KnownType(typeof(MemberInitExpressionBlock))]
  [KnownType(typeof(MemberExpressionBlock))]
  [KnownType(typeof(ListInitExpressionBlock))]
  [KnownType(typeof(LambdaExpressionBlock))]
  [KnownType(typeof(ConstantExpressionBlock))]
  [KnownType(typeof(ConditionalExpressionBlock))]
  [KnownType(typeof(BinaryExpressionBlock))]
  [KnownType(typeof(TypeBinaryExpressionBlock))]
  [KnownType(typeof(ParameterExpressionBlock))]
  [KnownType(typeof(NewExpressionBlock))]
  [KnownType(typeof(NewArrayExpressionBlock))]

  [DataContract]
  public abstract class ExpressionBlock : AbstractBlock {

    /// <summary>
    /// Both expressions start as e; subclasses replace TranslatedExpression only when something was
    /// translated. Translating e.Type here may already set WasTranslated before the subclass
    /// constructor checks it.
    /// </summary>
    public ExpressionBlock(SerializedExpression context, Expression e) : 
      base(context, e) {
      this.OriginalExpression = e;
      this.TranslatedExpression = e;
      this.NodeType = e.NodeType;
      this.Type = this.TranslateType(e.Type);
    }

    [DataMember]
    public ExpressionType NodeType {
      get;
      protected set;
    }

    /// <summary>
    /// Not serialized itself; it travels through TypeWrapper.
    /// </summary>
    public Type Type {
      get;
      set;
    }

    /// <summary>
    /// The getter creates a new wrapper on each read, and the setter needs a non-null wrapper.
    /// </summary>
    [DataMember]
    public ITypeWrapper TypeWrapper {
      get {
        return WrapperFns.CreateTypeWrapper(this.Type);
      }
      set {
        Type = value.Type;
      }
    }

    /// <summary>
    /// A parent also sees a child as translated when the child rebuilt its expression into a
    /// different object.
    /// </summary>
    public override bool WasTranslated {
      get {
        return base.WasTranslated || !ReferenceEquals(this.OriginalExpression, this.TranslatedExpression);
      }
    }

    /// <summary>
    /// The expression just before translation.
    /// </summary>
    public Expression OriginalExpression {
      get;
      private set;
    }

    public Expression TranslatedExpression {
      get;
      protected set;
    }

    /// <summary>
    /// On a cache hit, buildExpression is never run, so equal blocks with equal hashes share one
    /// expression object.
    /// </summary>
    protected Expression GetExpression(Func<Expression> buildExpression) {
      var e = this.GetCachedItem() as Expression;
      if (e != null) {
        return e;
      }
      e = buildExpression();
      SetCachedItem(e);
      return e;
    }

    /// <summary>
    /// Compares only node type and Type; subclasses add their own fields. A BlockMap hit also needs
    /// equal hashes, which come from the original expressions.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == this) {
        return true;
      }
      var e = obj as ExpressionBlock;
      if (e == null) {
        return false;
      }
      if (this.NodeType != e.NodeType) {
        return false;
      }
      if (this.Type != e.Type) {
        return false;
      }

      return true;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }

    /// <summary>
    /// Rebuilds the expression from the block's data and its children, as needed after
    /// deserialization.
    /// </summary>
    public abstract Expression ToExpression();


  }

  [DataContract]
  public abstract class MethodExpressionBlock : ExpressionBlock {
    public MethodExpressionBlock(SerializedExpression context, Expression e) : 
      base(context, e) {

    }

    public MethodInfo Method {
      get;
      set;
    }

    /// <summary>
    /// Carries Method across serialization; Method itself is not a data member.
    /// </summary>
    [DataMember]
    public IMethodInfoWrapper MethodInfoWrapper {
      get {
        return WrapperInfoFns.CreateMethodInfoWrapper(Method);
      }
      set {
        Method = value.MethodInfo;
      }
    }

  }


  [DataContract]
  public class BinaryExpressionBlock : MethodExpressionBlock {

    /// <summary>
    /// The children are already built and translated. A new expression is built from their
    /// translated forms only if this block or either child changed.
    /// </summary>
    internal BinaryExpressionBlock(SerializedExpression context, BinaryExpression be, ExpressionBlock left, ExpressionBlock right) : 
      base(context, be) {
      this.IsLiftedToNull = be.IsLiftedToNull;
      this.Method = this.TranslateMethod(be.Method);
      this.LeftBlock = left;
      this.RightBlock = right;

      if (this.WasTranslated || this.LeftBlock.WasTranslated || this.RightBlock.WasTranslated) {
        this.TranslatedExpression = this.GetExpression(() => {
          return Expression.MakeBinary(NodeType, LeftBlock.TranslatedExpression, RightBlock.TranslatedExpression, IsLiftedToNull, Method);
        });
      }

    }

    /// <summary>
    /// Context is not serialized, so the parent hands its own context to the children before they
    /// rebuild and reach BlockMap.
    /// </summary>
    public override Expression ToExpression() {
      this.LeftBlock.Context = Context;
      this.RightBlock.Context = Context;
      return this.GetExpression(() => {
        return Expression.MakeBinary(NodeType, LeftBlock.ToExpression(), RightBlock.ToExpression(), IsLiftedToNull, Method);
      });

    }

    [DataMember]
    public bool IsLiftedToNull {
      get;
      protected set;
    }
    [DataMember]
    public ExpressionBlock LeftBlock {
      get;
      protected set;
    }
    [DataMember]
    public ExpressionBlock RightBlock {
      get;
      protected set;
    }

    /// <summary>
    /// Besides node type and Type, lifting, method and both children must match, with the children
    /// compared recursively through their own Equals.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == this) {
        return true;
      }

      if (!base.Equals(obj)) {
        return false;
      }
      var be = obj as BinaryExpressionBlock;
      if (be == null) {
        return false;
      }
      if (IsLiftedToNull != be.IsLiftedToNull) {
        return false;
      }
      if (!Object.Equals(this.Method, be.Method)) {
        return false;
      }
      if (!Object.Equals(this.LeftBlock, be.LeftBlock)) {
        return false;
      }
      if (!Object.Equals(this.RightBlock, be.RightBlock)) {
        return false;
      }

      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }

  }


  [DataContract]
  public class TypeBinaryExpressionBlock : ExpressionBlock {

    /// <summary>
    /// The type operand is translated too, so a test against an anonymous type becomes a test
    /// against its dynamic type.
    /// </summary>
    internal TypeBinaryExpressionBlock(SerializedExpression context, TypeBinaryExpression tbe, ExpressionBlock expr) : 
      base(context, tbe) {
      this.TypeOperand = this.TranslateType(tbe.TypeOperand);
      this.ExpressionBlock = expr;
      if (this.WasTranslated || this.ExpressionBlock.WasTranslated) {
        this.TranslatedExpression = this.GetExpression(() => {
          return Expression.TypeIs(this.ExpressionBlock.TranslatedExpression, TypeOperand);
        });
      }


    }

    /// <summary>
    /// Passes Context down before rebuilding the operand, for the same reason as in binary blocks.
    /// </summary>
    public override Expression ToExpression() {
      this.ExpressionBlock.Context = this.Context;
      return this.GetExpression(() => {
        return Expression.TypeIs(this.ExpressionBlock.ToExpression(), TypeOperand);
      });
    }

    public Type TypeOperand {
      get;
      set;
    }

    /// <summary>
    /// TypeOperand has no data member of its own; this wrapper carries it, and its setter needs a
    /// non-null value.
    /// </summary>
    [DataMember]
    public ITypeWrapper TypeOperandWrapper {
      get {
        return WrapperFns.CreateTypeWrapper(TypeOperand);
      }
      set {
        TypeOperand = value.Type;
      }
    }

    [DataMember]
    public ExpressionBlock ExpressionBlock {
      get;
      protected set;
    }

    /// <summary>
    /// The type operand and operand block are checked before the shared node-type and Type check.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == this) {
        return true;
      }
      var te = obj as TypeBinaryExpressionBlock;
      if (te == null) {
        return false;
      }
      if (this.TypeOperand != te.TypeOperand) {
        return false;
      }
      if (!Object.Equals(this.ExpressionBlock, te.ExpressionBlock)) {
        return false;
      }


      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }


  }
  #endregion

}
