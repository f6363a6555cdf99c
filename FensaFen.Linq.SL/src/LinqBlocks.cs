/*
 * Wraps LINQ expression tree nodes in data-contract blocks that can be serialized and turned back
 * into expressions, swapping anonymous types for dynamic types along the way. Each block's
 * constructor receives already-built child blocks and maps its types, methods and constructors
 * through the AbstractBlock helpers. If the block or any child changed, it builds
 * TranslatedExpression from the children's translated forms. ToExpression goes the other way: a
 * parent first hands its Context to each child, then rebuilds the tree bottom-up. Built
 * expressions are cached in Context.BlockMap, keyed by block, so blocks that compare equal share
 * one Expression instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.Linq {

  /// <summary>
  /// Root of every block; the KnownType list lets the data contract serializer accept these derived
  /// types wherever an AbstractBlock-typed member is serialized.
  /// </summary>
  [DataContract]
  [KnownType(typeof(ExpressionBlock))]
  [KnownType(typeof(MemberInfoWrapperDCS))]
  [KnownType(typeof(MemberBindingBlock))]
  [KnownType(typeof(MemberInfoWrapper))]
  [KnownType(typeof(InitializerBlock))]
  public abstract class AbstractBlock {

    /// <summary>
    /// Taken once from the wrapped item and kept for the block's lifetime. It is carried through
    /// serialization by InternalHashCode, so a deserialized block hashes the same as the one it was
    /// made from.
    /// </summary>
    private int _hashCode;

    protected AbstractBlock(SerializedExpression context, object itemToHash) {
      Context = context;
      _hashCode = itemToHash.GetHashCode();
    }

    /// <summary>
    /// Not a data member, so a deserialized block has no Context until a parent assigns one in
    /// ToExpression; the cache helpers below dereference it.
    /// </summary>
    public SerializedExpression Context { get; protected internal set; }
    public virtual bool WasTranslated { get; set; }

    /// <summary>
    /// Looks this block up in the shared BlockMap, where lookup runs through this class's
    /// GetHashCode and the subclass Equals; returns null when no equal block has cached an item
    /// yet.
    /// </summary>
    protected object GetCachedItem() {
      object result = null;
      Context.BlockMap.TryGetValue(this, out result);
      return result;
    }

    protected void SetCachedItem(object item) {
      Context.BlockMap[this] = item;
    }

    /// <summary>
    /// Convenience overload for callers that only need the mapped type and not the DynamicTypeInfo.
    /// </summary>
    protected Type TranslateType(Type type) {
      DynamicTypeInfo typeInfo;
      return TranslateType(type, out typeInfo);
    }

    /// <summary>
    /// Maps a type, recursing through generic arguments, and sets WasTranslated whenever the result
    /// differs. For example, List&lt;int&gt; comes back as the same Type object because int maps to
    /// itself, while IEnumerable of an anonymous type is rebuilt over that type's dynamic
    /// replacement. typeInfo is non-null only when the type itself is anonymous; null input returns
    /// null.
    /// </summary>
    protected Type TranslateType(Type type, out DynamicTypeInfo typeInfo) {
      typeInfo = null;
      if (type == null) return type;
      var result = type;
      if (type.IsGenericType) {
        var genArgs = type.GetGenericArguments();
        var genArgsMapped = genArgs.Select(t => TranslateType(t)).ToArray();
        // Rebuild only when some argument actually changed, so unchanged generic types keep
        // reference identity, which the callers' == checks depend on.
        if (!genArgs.SequenceEqual(genArgsMapped)) {
          result = type.GetGenericTypeDefinition().MakeGenericType(genArgsMapped);
          WasTranslated = true;
        }

      }
      // The false argument is passed straight to AnonymousFns.IsAnonymousType; anonymous results
      // are registered with the Context so the dynamic type can be recreated later.
      if (!AnonymousFns.IsAnonymousType(result, false)) return result;
      typeInfo = DynamicTypeInfo.GetTypeInfo(result);
      Context.AddDynamicTypeInfo(typeInfo);
      WasTranslated = true;
      return typeInfo.DynamicType;
    }

    /// <summary>
    /// Returns the constructor unchanged when its declaring type maps to itself. For a generic type
    /// with remapped arguments (typeInfo null) it looks up the constructor by translated parameter
    /// types; for an anonymous type it uses the dynamic type's constructor.
    /// </summary>
    public ConstructorInfo TranslateConstructor(ConstructorInfo constructor) {
      DynamicTypeInfo typeInfo;
      Type mappedType = TranslateType(constructor.DeclaringType, out typeInfo);
      if (mappedType == constructor.DeclaringType) return constructor;
      ConstructorInfo temp;
      if (typeInfo == null) {
        var parameterTypes = constructor.GetParameters().Select(p => TranslateType(p.ParameterType)).ToArray();
        temp = mappedType.GetConstructor(parameterTypes);
      } else {
        temp = typeInfo.DynamicConstructor;
      }
      WasTranslated = true;
      return temp;
    }

    /// <summary>
    /// Generic methods are remapped by their method type arguments, so Select over an anonymous
    /// element type becomes Select over the dynamic type. Non-generic methods are looked up again
    /// by name and translated parameter types, but only when the declaring type was anonymous or a
    /// parameter type changed. Null input returns null, and a failed lookup throws
    /// FensaFenException.
    /// </summary>
    protected MethodInfo TranslateMethod(MethodInfo methodInfo) {
      if (methodInfo == null) return null;
      var result = methodInfo;
      if (methodInfo.IsGenericMethod) {
        var genArgs = methodInfo.GetGenericArguments();
        var genArgsMapped = genArgs.Select(t => TranslateType(t)).ToArray();
        if (!genArgs.SequenceEqual(genArgsMapped)) {
          result = methodInfo.GetGenericMethodDefinition().MakeGenericMethod(genArgsMapped);
          if (result == null) {
            throw new FensaFenException("Unable to construct a dynamic method for: " + methodInfo);
          }
          WasTranslated = true;
        }
      } else {
        DynamicTypeInfo typeInfo;
        Type mappedType = TranslateType(methodInfo.DeclaringType, out typeInfo);
        var argTypes = methodInfo.GetParameters().Select(p => p.ParameterType);
        var mappedArgTypes = argTypes.Select(t => TranslateType(t)).ToArray();
        if ((typeInfo != null) || (!argTypes.SequenceEqual(mappedArgTypes))) {
          result = mappedType.GetMethod(methodInfo.Name, mappedArgTypes);
          if (result == null) {
            throw new FensaFenException("Unable to construct a dynamic method for: " + methodInfo);
          }
          WasTranslated = true;
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the first member with the same name on the translated declaring type, or the
    /// original member when that type is unchanged.
    /// </summary>
    public MemberInfo TranslateMember(MemberInfo memberInfo) {
      Type dynamicType = TranslateType(memberInfo.DeclaringType);
      if (dynamicType != memberInfo.DeclaringType) {
        var result = dynamicType.GetMember(memberInfo.Name).First();
        return result;
      } else {
        return memberInfo;
      }
    }

    public override int GetHashCode() {
      return _hashCode;
    }

    [DataMember]
    public int InternalHashCode {
      get { return _hashCode; }
      set { _hashCode = value; }
    }
  }

  [DataContract]
  [KnownType(typeof(TypeBinaryExpressionBlock))]
  [KnownType(typeof(BinaryExpressionBlock))]
  [KnownType(typeof(ConditionalExpressionBlock))]
  [KnownType(typeof(ConstantExpressionBlock))]
  [KnownType(typeof(LambdaExpressionBlock))]
  [KnownType(typeof(NewExpressionBlock))]
  [KnownType(typeof(MethodExpressionBlock))]
  [KnownType(typeof(MemberInitExpressionBlock))]
  [KnownType(typeof(MethodCallExpressionBlock))]
  [KnownType(typeof(NewArrayExpressionBlock))]
  [KnownType(typeof(MemberExpressionBlock))]
  [KnownType(typeof(ParameterExpressionBlock))]
  [KnownType(typeof(ListInitExpressionBlock))]
  [KnownType(typeof(UnaryExpressionBlock))]
  public abstract class ExpressionBlock : AbstractBlock {
    /// <summary>
    /// TranslatedExpression starts as the original and is replaced by subclass constructors only
    /// when something was translated; the Type mapping here may already set WasTranslated.
    /// </summary>
    public ExpressionBlock(SerializedExpression context, Expression e)
      : base(context, e) {
      OriginalExpression = e;
      TranslatedExpression = e;
      NodeType = e.NodeType;
      Type = TranslateType(e.Type);
    }

    public abstract Expression ToExpression();

    [DataMember]
    public ExpressionType NodeType { get; protected set; }

    /// <summary>
    /// Not serialized directly because a Type does not go through the data contract; TypeWrapper
    /// below carries it instead.
    /// </summary>
    public Type Type { get; set; }

    [DataMember]
    public ITypeWrapper TypeWrapper {
      // A fresh wrapper is created on every read, and the setter restores Type from the wrapper on
      // deserialization.
      get { return WrapperFns.CreateTypeWrapper(this.Type); }
      set { this.Type = value.Type; }
    }

    /// <summary>
    /// True either when a type or member was remapped or when a subclass swapped in a rebuilt
    /// TranslatedExpression.
    /// </summary>
    public override bool WasTranslated {
      get { return base.WasTranslated || !Object.ReferenceEquals(OriginalExpression, TranslatedExpression); }
    }

    public Expression OriginalExpression { get; private set; }
    public Expression TranslatedExpression { get; protected set; }

    /// <summary>
    /// Returns the cached Expression of an equal block if one exists, otherwise builds, stores and
    /// returns it. Reuse matters for parameters: two ParameterExpressionBlocks wrapping the same
    /// parameter share a hash and compare equal, so a lambda and its body receive one
    /// ParameterExpression instance.
    /// </summary>
    protected Expression GetExpression(Func<Expression> buildExpression) {
      var result = GetCachedItem() as Expression;
      if (result != null) return result;
      result = buildExpression();
      SetCachedItem(result);
      return result;
    }

    /// <summary>
    /// Base structural equality covers only node kind and result type; each subclass adds its own
    /// fields and then defers here.
    /// </summary>
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as ExpressionBlock;
      if (that == null) return false;
      if (NodeType != that.NodeType) return false;
      if (Type != that.Type) return false;
      return true;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public class TypeBinaryExpressionBlock : ExpressionBlock {
    /// <summary>
    /// The child block must already be built so its WasTranslated and TranslatedExpression can be
    /// read here.
    /// </summary>
    internal TypeBinaryExpressionBlock(SerializedExpression context, TypeBinaryExpression tbe, ExpressionBlock expr)
      : base(context, tbe) {
      TypeOperand = TranslateType(tbe.TypeOperand);
      ExpressionBlock = expr;
      if (WasTranslated || ExpressionBlock.WasTranslated) {
        TranslatedExpression = GetExpression(() => Expression.TypeIs(ExpressionBlock.TranslatedExpression, TypeOperand));
      }
    }

    public override Expression ToExpression() {
      // Propagate Context before the child builds, since a deserialized child has none of its own.
      ExpressionBlock.Context = Context;
      return GetExpression(() => Expression.TypeIs(ExpressionBlock.ToExpression(), TypeOperand));
    }

    public Type TypeOperand { get; set; }

    [DataMember]
    public ITypeWrapper TypeOperandWrapper {
      get {return WrapperFns.CreateTypeWrapper(this.TypeOperand);}
      set { this.TypeOperand = value.Type; }
    }
    [DataMember]
    public ExpressionBlock ExpressionBlock { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as TypeBinaryExpressionBlock;
      if (that == null) return false;
      if (this.TypeOperand != that.TypeOperand) return false;
      if (!Object.Equals(this.ExpressionBlock, that.ExpressionBlock)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public abstract class MethodExpressionBlock : ExpressionBlock {
    public MethodExpressionBlock(SerializedExpression context, Expression e)
      : base(context, e) {
    }
    public MethodInfo Method { get; set; }

    [DataMember]
    public IMethodInfoWrapper MethodInfoWrapper {
      get { return WrapperInfoFns.CreateMethodInfoWrapper(this.Method); }
      set { this.Method = value.MethodInfo; }
    }
  }

  [DataContract]
  public class BinaryExpressionBlock : MethodExpressionBlock {
    /// <summary>
    /// Method goes through TranslateMethod so a user-defined operator over an anonymous type
    /// resolves against the dynamic type.
    /// </summary>
    internal BinaryExpressionBlock(SerializedExpression context, BinaryExpression be, ExpressionBlock left, ExpressionBlock right)
      : base(context, be) {
      IsLiftedToNull = be.IsLiftedToNull;
      Method = TranslateMethod(be.Method);
      LeftBlock = left;
      RightBlock = right;
      // The translated form rebuilds with the node type, operands, IsLiftedToNull and Method,
      // as ToExpression does.
      if (WasTranslated || LeftBlock.WasTranslated || RightBlock.WasTranslated) {
        TranslatedExpression = GetExpression(() =>
          Expression.MakeBinary(NodeType, LeftBlock.TranslatedExpression, RightBlock.TranslatedExpression, IsLiftedToNull, Method));
      }
    }

    public override Expression ToExpression() {
      LeftBlock.Context = Context;
      RightBlock.Context = Context;
      return GetExpression(() =>
          Expression.MakeBinary(NodeType, LeftBlock.ToExpression(), RightBlock.ToExpression(), IsLiftedToNull, Method));
    }

    [DataMember]
    public Boolean IsLiftedToNull { get; protected set; }
    [DataMember]
    public ExpressionBlock LeftBlock { get; protected set; }
    [DataMember]
    public ExpressionBlock RightBlock { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      if (!base.Equals(obj)) return false;
      var that = obj as BinaryExpressionBlock;
      if (that == null) return false;
      if (this.IsLiftedToNull != that.IsLiftedToNull) return false;
      if (!Object.Equals(this.Method, that.Method)) return false;
      if (!Object.Equals(this.LeftBlock, that.LeftBlock)) return false;
      if (!Object.Equals(this.RightBlock, that.RightBlock)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public class UnaryExpressionBlock : ExpressionBlock {
    /// <summary>
    /// Type is passed to MakeUnary as well, so conversions keep their already-translated target
    /// type.
    /// </summary>
    internal UnaryExpressionBlock(SerializedExpression context, UnaryExpression ue, ExpressionBlock operand)
      : base(context, ue) {
      Method = TranslateMethod(ue.Method);
      OperandBlock = operand;
      if (WasTranslated || OperandBlock.WasTranslated) {
        TranslatedExpression = GetExpression(() => Expression.MakeUnary(NodeType, OperandBlock.TranslatedExpression, Type, Method));
      }

    }

    public override Expression ToExpression() {
      OperandBlock.Context = Context;
      return GetExpression(() => Expression.MakeUnary(NodeType, OperandBlock.ToExpression(), Type, Method));
    }
    public MethodInfo Method { get; protected set; }

    [DataMember]
    public IMethodInfoWrapper MethodInfoWrapper {
      get { return WrapperInfoFns.CreateMethodInfoWrapper(this.Method); }
      set { this.Method = value.MethodInfo; }
    }

    [DataMember]
    public ExpressionBlock OperandBlock { get; protected set; }

    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as UnaryExpressionBlock;
      if (that == null) return false;
      if (!Object.Equals(this.Method, that.Method)) return false;
      if (!Object.Equals(this.OperandBlock, that.OperandBlock)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }

  }

  [DataContract]
  public class ParameterExpressionBlock : ExpressionBlock {
    /// <summary>
    /// A parameter has no children, so only its own type mapping decides whether it is rebuilt
    /// under a new type with the same name.
    /// </summary>
    internal ParameterExpressionBlock(SerializedExpression context, ParameterExpression pe)
      : base(context, pe) {
      Name = pe.Name;
      if (WasTranslated) {
        TranslatedExpression = GetExpression(() => Expression.Parameter(Type, Name));
      }
    }

    public override Expression ToExpression() {
      return GetExpression(() => Expression.Parameter(Type, Name));
    }

    [DataMember]
    public String Name { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as ParameterExpressionBlock;
      if (that == null) return false;
      if (String.Compare(Name, that.Name) != 0) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public class ConstantExpressionBlock : ExpressionBlock {
    /// <summary>
    /// Value is stored as-is; the serializer must be able to handle its runtime type.
    /// </summary>
    internal ConstantExpressionBlock(SerializedExpression context, ConstantExpression ce)
      : base(context, ce) {
      Value = ce.Value;
    }
    public override Expression ToExpression() {
      // Passing Type keeps the declared type, for example when Value is null or the constant is
      // typed as a base type.
      return GetExpression(() => Expression.Constant(Value, Type));
    }

    [DataMember]
    public object Value { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as ConstantExpressionBlock;
      if (that == null) return false;
      if (!Object.Equals(Value, that.Value)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public class NewArrayExpressionBlock : ExpressionBlock {
    /// <summary>
    /// NodeType picks between NewArrayBounds, where children are dimension lengths, and
    /// NewArrayInit, where children are the elements; both take the element type from the
    /// translated array Type.
    /// </summary>
    internal NewArrayExpressionBlock(SerializedExpression context, NewArrayExpression nae, List<ExpressionBlock> exprBlocks)
      : base(context, nae) {
      ExpressionBlocks = exprBlocks;
      if (WasTranslated || ExpressionBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(() => NodeType == ExpressionType.NewArrayBounds
          ? Expression.NewArrayBounds(Type.GetElementType(), ExpressionBlocks.Select(b => b.TranslatedExpression))
          : Expression.NewArrayInit(Type.GetElementType(), ExpressionBlocks.Select(b => b.TranslatedExpression)));
      }
    }

    public override Expression ToExpression() {
      // Set every child's Context first so the deferred Select below can build each child against
      // the shared cache.
      ExpressionBlocks.ForEach(b => b.Context = Context);
      var expressions = ExpressionBlocks.Select(b => b.ToExpression());
      return GetExpression(() => NodeType == ExpressionType.NewArrayBounds
        ? Expression.NewArrayBounds(Type.GetElementType(), expressions)
        : Expression.NewArrayInit(Type.GetElementType(), expressions));
    }

    [DataMember]
    public List<ExpressionBlock> ExpressionBlocks { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as NewArrayExpressionBlock;
      if (that == null) return false;
      if (!ExpressionBlocks.SequenceEqual(that.ExpressionBlocks)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }

  [DataContract]
  public class NewExpressionBlock : ExpressionBlock {
    /// <summary>
    /// The constructor is translated before the children are checked, so an anonymous-type
    /// construction is always rebuilt against the dynamic constructor.
    /// </summary>
    internal NewExpressionBlock(SerializedExpression context, NewExpression ne, List<ExpressionBlock> exprBlocks)
      : base(context, ne) {
      Constructor = TranslateConstructor(ne.Constructor);
      ExpressionBlocks = exprBlocks;
      if (WasTranslated || ExpressionBlocks.Any(b => b.WasTranslated)) {
        TranslatedExpression = GetExpression(() => Expression.New(Constructor, ExpressionBlocks.Select(b => b.TranslatedExpression)));
      }
    }

    public override Expression ToExpression() {
      ExpressionBlocks.ForEach(b => b.Context = Context);
      var expressions = ExpressionBlocks.Select(b => b.ToExpression());
      // Dynamic types are rebuilt as a member-init on the parameterless constructor rather than a
      // constructor call. For example, new { A = 1, B = "x" } becomes new Dyn { A = 1, B = "x" },
      // pairing properties with arguments by position; Zip stops at the shorter sequence if the
      // counts differ.
      if (FensaFen.Core.DynamicTypeInfo.IsDynamicType(Constructor.DeclaringType)) {
        var emptyConstructor = Constructor.DeclaringType.GetConstructor(new Type[] { });
        var props = GetDynamicTypeProperties(Constructor.DeclaringType);
        var propAssignments = props.Zip(expressions, (m, e) => Expression.Bind(m, e));
        return GetExpression(() => Expression.MemberInit(Expression.New(emptyConstructor), propAssignments.Cast<MemberBinding>()));
      } else {
        return GetExpression(() => Expression.New(Constructor, expressions));
      }
    }

    /// <summary>
    /// Property order comes from the DynamicTypeInfo looked up by the dynamic type's name, and the
    /// positional pairing in ToExpression relies on that order.
    /// </summary>
    private IEnumerable<PropertyInfo> GetDynamicTypeProperties(Type dynamicType) {
      var dti = FensaFen.Core.DynamicTypeInfo.GetTypeInfoByDynamicTypeName(dynamicType.Name);
      var props = dti.PropertyNames.Select(p => dynamicType.GetProperty(p));
      return props;
    }

    public ConstructorInfo Constructor { get; set; }

    [DataMember]
    public IConstructorInfoWrapper ConstructorInfoWrapper {
      get { return WrapperInfoFns.CreateConstructorInfoWrapper(this.Constructor); }
      set { this.Constructor = value.ConstructorInfo; }
    }

    [DataMember]
    public List<ExpressionBlock> ExpressionBlocks { get; protected set; }
    public override bool Equals(Object obj) {
      if (obj == this) return true;
      var that = obj as NewExpressionBlock;
      if (that == null) return false;
      if (!Object.Equals(Constructor, that.Constructor)) return false;
      if (!ExpressionBlocks.SequenceEqual(that.ExpressionBlocks)) return false;
      return base.Equals(obj);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
