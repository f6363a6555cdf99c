using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FensaFen.Core {
  /// <summary>
  /// Functions (and extension methods) on types: element and generic arguments, nullable types,
  /// member lookup and generic construction.
  /// </summary>
  public static class TypeFns {

    /// <summary>The numeric types (not nullable).</summary>
    public static ReadOnlyCollection<Type> NumericTypes { get; private set; }

    /// <summary>The integral types (not nullable).</summary>
    public static ReadOnlyCollection<Type> IntegerTypes { get; private set; }

    static TypeFns() {
      IntegerTypes = new List<Type> {
        typeof(Byte), typeof(SByte), typeof(Int16), typeof(UInt16), typeof(Int32), typeof(UInt32), typeof(Int64), typeof(UInt64)
      }.AsReadOnly();
      NumericTypes = IntegerTypes.Concat(new[] { typeof(Single), typeof(Double), typeof(Decimal) }).ToList().AsReadOnly();
      __predefinedTypes = new HashSet<Type>(NumericTypes.Concat(new[] {
        typeof(Boolean), typeof(Char), typeof(String), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(Byte[])
      }));
    }

    #region Element and generic arguments

    /// <summary>
    /// The item type of a sequence type (the T of IEnumerable&lt;T&gt;, or an array's element type);
    /// a type that is not a sequence is returned itself.
    /// </summary>
    public static Type GetElementType(Type seqType) {
      var ienum = FindIEnumerable(seqType);
      return ienum == null ? seqType : ienum.GetGenericArguments()[0];
    }

    /// <summary>
    /// The first generic argument of the type or of its nearest generic base type; null if none.
    /// </summary>
    public static Type GetGenericArgument(Type type) {
      for (var t = type; t != null; t = t.BaseType) {
        if (t.IsGenericType) return t.GetGenericArguments()[0];
      }
      return null;
    }

    public static bool IsGenericQueryableType(Type type) {
      return type.IsGenericType && typeof(IQueryable<>).MakeGenericType(type.GetGenericArguments()[0]).IsAssignableFrom(type);
    }

    public static Type GetGroupingInterface(Type type) {
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IGrouping<,>)) return type;
      return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IGrouping<,>));
    }

    public static bool IsGroupingType(Type type) {
      return GetGroupingInterface(type) != null;
    }

    private static Type FindIEnumerable(Type seqType) {
      if (seqType == null || seqType == typeof(string)) return null;
      if (seqType.IsArray) return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
      if (seqType.IsGenericType) {
        foreach (var arg in seqType.GetGenericArguments()) {
          var ienum = typeof(IEnumerable<>).MakeGenericType(arg);
          if (ienum.IsAssignableFrom(seqType)) return ienum;
        }
      }
      foreach (var iface in seqType.GetInterfaces()) {
        var ienum = FindIEnumerable(iface);
        if (ienum != null) return ienum;
      }
      if (seqType.BaseType != null && seqType.BaseType != typeof(object)) {
        return FindIEnumerable(seqType.BaseType);
      }
      return null;
    }

    #endregion

    #region Nullable, default and kinds of types

    public static bool IsNullableType(this Type type) {
      return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
    }

    public static Type GetNonNullableType(this Type type) {
      return IsNullableType(type) ? type.GetGenericArguments()[0] : type;
    }

    public static Type GetNullableType(Type type) {
      return (type.IsValueType && !IsNullableType(type)) ? typeof(Nullable<>).MakeGenericType(type) : type;
    }

    public static object GetDefaultValue(this Type type) {
      return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    public static bool IsNumericType(Type type) {
      return NumericTypes.Contains(GetNonNullableType(type));
    }

    public static bool IsIntegralType(Type type) {
      return IntegerTypes.Contains(GetNonNullableType(type));
    }

    /// <summary>
    /// Whether the type is one of the simple value types (numbers, bool, char, string, dates, Guid,
    /// byte[]); with <paramref name="checkNullable"/> a nullable of one of them counts too.
    /// </summary>
    public static bool IsPredefinedType(Type type, bool checkNullable = false) {
      if (checkNullable) type = GetNonNullableType(type);
      return __predefinedTypes.Contains(type);
    }

    /// <summary>
    /// Whether a value of the source type can be used where the target type is expected.
    /// </summary>
    public static bool IsCompatibleWith(this Type source, Type target) {
      if (source == target || target.IsAssignableFrom(source)) return true;
      return IsNullableType(target) && GetNonNullableType(target).IsAssignableFrom(source);
    }

    /// <summary>The type and its base classes (not interfaces), most derived first.</summary>
    public static IEnumerable<Type> GetSelfAndBaseClasses(this Type type) {
      for (var t = type; t != null; t = t.BaseType) yield return t;
    }

    /// <summary>The type, its base classes and all its interfaces.</summary>
    public static IEnumerable<Type> GetSelfAndBaseTypes(this Type type) {
      return GetSelfAndBaseClasses(type).Concat(type.GetInterfaces());
    }

    /// <summary>
    /// Whether the type is an anonymous type, or with <paramref name="includeDynamicCheck"/> also a
    /// dynamic type (see <see cref="AnonymousFns.IsAnonymousType(Type, bool)"/>).
    /// </summary>
    public static bool IsAnonymousType(this Type type, bool includeDynamicCheck = false) {
      return AnonymousFns.IsAnonymousType(type, includeDynamicCheck);
    }

    /// <summary>Runs the type's static constructor.</summary>
    public static void InitializeType(Type type) {
      RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }

    #endregion

    #region Construction

    /// <summary>
    /// An instance of the generic type made from the definition and the type arguments.
    /// </summary>
    public static object ConstructGenericInstance(Type genericTypeDefinition, params Type[] typeArguments) {
      return Activator.CreateInstance(genericTypeDefinition.MakeGenericType(typeArguments));
    }

    /// <summary>
    /// An instance of the generic type made from the definition and the type arguments, built with
    /// the given constructor arguments.
    /// </summary>
    public static object ConstructGenericInstance(Type genericTypeDefinition, Type[] typeArguments, params object[] constructorArgs) {
      var type = genericTypeDefinition.MakeGenericType(typeArguments);
      return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, constructorArgs, null);
    }

    /// <summary>A new List&lt;T&gt; of the given item type.</summary>
    public static IList MakeGenericList(Type itemType) {
      return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
    }

    /// <summary>A function that creates instances of the type (see <see cref="MemberInfoFns.BuildCreateInstance(Type)"/>).</summary>
    public static Func<object> BuildCreateInstance(this Type type) {
      return MemberInfoFns.BuildCreateInstanceMemoized(type);
    }

    #endregion

    #region Members

    /// <summary>
    /// The method called by the body of the example lambda; where the method is generic and type
    /// arguments are given, the method made from its definition with those arguments.
    /// </summary>
    public static MethodInfo GetMethodByExample<TIn, TOut>(Expression<Func<TIn, TOut>> example, params Type[] genericArgs) {
      var body = example.Body;
      while (body is UnaryExpression) body = ((UnaryExpression)body).Operand;
      MethodInfo method;
      if (body is MethodCallExpression) {
        method = ((MethodCallExpression)body).Method;
      } else if (body is MemberExpression && ((MemberExpression)body).Member is PropertyInfo) {
        method = ((PropertyInfo)((MemberExpression)body).Member).GetGetMethod();
      } else {
        throw new ArgumentException("The example must call a method: " + example);
      }
      if (genericArgs != null && genericArgs.Length > 0 && method.IsGenericMethod) {
        method = method.GetGenericMethodDefinition().MakeGenericMethod(genericArgs);
      }
      return method;
    }

    /// <summary>
    /// The property or field of that name on the type, its base types or its interfaces; null if none.
    /// </summary>
    public static MemberInfo FindPropertyOrField(this Type type, string memberName, bool isPublic, bool isStatic = false) {
      var flags = BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase
        | (isPublic ? BindingFlags.Public : BindingFlags.Public | BindingFlags.NonPublic)
        | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
      return FindPropertyOrField(type, memberName, flags);
    }

    /// <summary>
    /// The property or field of that name on the type, its base types or its interfaces; null if none.
    /// </summary>
    public static MemberInfo FindPropertyOrField(this Type type, string memberName, BindingFlags flags) {
      flags |= BindingFlags.DeclaredOnly;
      foreach (var t in GetSelfAndBaseTypes(type)) {
        var members = t.FindMembers(MemberTypes.Property | MemberTypes.Field, flags, Type.FilterNameIgnoreCase, memberName);
        if (members.Length > 0) {
          // an exact case match wins over one that differs in case only.
          return members.FirstOrDefault(m => m.Name == memberName) ?? members[0];
        }
      }
      return null;
    }

    /// <summary>
    /// As <see cref="FindPropertyOrField(Type, string, bool, bool)"/> for properties, remembered per type and name.
    /// </summary>
    public static PropertyInfo FindPropertyCached(this Type type, string propertyName, bool isPublic = true, bool isStatic = false) {
      return __findPropertyMemoized(type, propertyName, isPublic, isStatic);
    }

    /// <summary>
    /// The value of the named property of the instance (of this type).
    /// </summary>
    public static object GetPropertyValue(this Type type, string propertyName, object instance) {
      var pi = FindPropertyCached(type, propertyName, false, false);
      if (pi == null) throw new ArgumentException(string.Format("Property '{0}' not found on type '{1}'", propertyName, type.Name));
      return pi.GetValue(instance, null);
    }

    public static MethodInfo FindMethod(this Type type, string methodName, Type[] parameterTypes) {
      return FindMethod(type, methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, parameterTypes);
    }

    public static MethodInfo FindMethod(Type type, string methodName, BindingFlags flags, params Type[] parameterTypes) {
      return FindMethods(type, methodName, flags, parameterTypes).FirstOrDefault();
    }

    /// <summary>
    /// The generic method of that name with that many generic arguments, made with them, whose
    /// parameters are the given types.
    /// </summary>
    public static MethodInfo FindMethod(Type type, string methodName, BindingFlags flags, Type[] genericArgs, Type[] parameterTypes) {
      if (genericArgs == null || genericArgs.Length == 0) return FindMethod(type, methodName, flags, parameterTypes);
      return type.GetMethods(flags)
        .Where(m => m.Name == methodName && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == genericArgs.Length)
        .Select(m => m.MakeGenericMethod(genericArgs))
        .FirstOrDefault(m => ParametersMatch(m, parameterTypes));
    }

    /// <summary>
    /// The non generic methods of that name whose parameters are the given types.
    /// </summary>
    public static IEnumerable<MethodInfo> FindMethods(Type type, string methodName, BindingFlags flags, params Type[] parameterTypes) {
      return type.GetMethods(flags).Where(m => m.Name == methodName && ParametersMatch(m, parameterTypes));
    }

    private static bool ParametersMatch(MethodInfo method, Type[] parameterTypes) {
      if (parameterTypes == null) return true;
      var ps = method.GetParameters();
      return ps.Length == parameterTypes.Length && ps.Select(p => p.ParameterType).SequenceEqual(parameterTypes);
    }

    #endregion

    private static readonly HashSet<Type> __predefinedTypes;

    private static readonly Func<Type, string, bool, bool, PropertyInfo> __findPropertyMemoized =
      MemoFns.Memoize<Type, string, bool, bool, PropertyInfo>((t, n, p, s) => FindPropertyOrField(t, n, p, s) as PropertyInfo);
  }
}
