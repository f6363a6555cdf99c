using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {

  /// <summary>
  /// Maps types onto replacement types and carries methods, members and constructors over to the
  /// replacements. Used by the transforming expression visitors to rewrite a query expression.
  /// </summary>
  /// <remarks>
  /// A mapping may be made between two closed types or between two open generic type definitions
  /// (e.g. <c>EntityQuery&lt;&gt;</c> to <c>EntityQueryProxy&lt;&gt;</c>); in the latter case every
  /// closed type built on the first definition is translated to the second with the same (translated)
  /// type arguments. Types without a mapping translate to themselves, and a method, member or
  /// constructor that the translated type does not have stays as it was.
  /// </remarks>
  public class TypeTranslator {

    public TypeTranslator() {
    }

    /// <summary>
    /// Adds (or replaces) the mapping of one type onto another.
    /// </summary>
    public void AddMapping(Type fromType, Type toType) {
      _typeMap[fromType] = toType;
    }

    /// <summary>
    /// Whether a mapping was added for this type.
    /// </summary>
    public bool ContainsType(Type type) {
      return _typeMap.ContainsKey(type);
    }

    /// <summary>
    /// Returns the replacement for a type: its own mapping, else the mapping of its generic type
    /// definition and/or of its generic arguments or array element type; else the type itself.
    /// </summary>
    public Type TranslateType(Type type) {
      if (type == null) return null;
      Type result;
      if (_typeMap.TryGetValue(type, out result)) return result;

      if (type.IsArray) {
        var elementType = type.GetElementType();
        var newElementType = TranslateType(elementType);
        if (newElementType == elementType) return type;
        return type.GetArrayRank() == 1 ? newElementType.MakeArrayType() : newElementType.MakeArrayType(type.GetArrayRank());
      }

      if (type.IsGenericType && !type.IsGenericTypeDefinition) {
        var typeDef = type.GetGenericTypeDefinition();
        Type newTypeDef;
        if (!_typeMap.TryGetValue(typeDef, out newTypeDef)) {
          newTypeDef = typeDef;
        }
        var args = type.GetGenericArguments();
        var newArgs = args.Select(t => TranslateType(t)).ToArray();
        if (newTypeDef == typeDef && args.SequenceEqual(newArgs)) return type;
        return newTypeDef.MakeGenericType(newArgs);
      }
      return type;
    }

    /// <summary>
    /// Returns the method to use once types are translated: a generic method is closed again over its
    /// translated type arguments; a method whose declaring type or parameter types translate is looked up
    /// again by name on the translated declaring type.
    /// </summary>
    /// <param name="type">The type of the expression node that calls the method.</param>
    /// <param name="method">The method; may be null (operators without a user method).</param>
    public MethodInfo TranslateMethod(Type type, MethodInfo method) {
      if (method == null) return null;
      var declaringType = method.DeclaringType;
      var newDeclaringType = TranslateType(declaringType);

      if (method.IsGenericMethod) {
        var args = method.GetGenericArguments();
        var newArgs = args.Select(t => TranslateType(t)).ToArray();
        if (newDeclaringType == declaringType) {
          if (args.SequenceEqual(newArgs)) return method;
          return method.GetGenericMethodDefinition().MakeGenericMethod(newArgs);
        }
        var methodDef = method.GetGenericMethodDefinition();
        var paramCount = methodDef.GetParameters().Length;
        var newMethodDef = newDeclaringType.GetMethods(AllMembers)
          .FirstOrDefault(m => m.Name == method.Name && m.IsGenericMethodDefinition
            && m.GetGenericArguments().Length == newArgs.Length && m.GetParameters().Length == paramCount);
        if (newMethodDef == null) return method.GetGenericMethodDefinition().MakeGenericMethod(newArgs);
        return newMethodDef.MakeGenericMethod(newArgs);
      }

      var paramTypes = method.GetParameters().Select(p => p.ParameterType).ToArray();
      var newParamTypes = paramTypes.Select(t => TranslateType(t)).ToArray();
      if (newDeclaringType == declaringType && paramTypes.SequenceEqual(newParamTypes)) return method;
      return newDeclaringType.GetMethod(method.Name, AllMembers, null, newParamTypes, null) ?? method;
    }

    /// <summary>
    /// Returns the member of the same name on the translated type.
    /// </summary>
    /// <param name="type">The type the member is read from; if null the member's declaring type is used.</param>
    /// <param name="member">The property, field or method.</param>
    public MemberInfo TranslateMember(Type type, MemberInfo member) {
      var sourceType = type ?? member.DeclaringType;
      var newType = TranslateType(sourceType);
      if (newType == sourceType) {
        newType = TranslateType(member.DeclaringType);
        if (newType == member.DeclaringType) return member;
      }
      var members = newType.GetMember(member.Name, member.MemberType, AllMembers);
      return members.Length == 0 ? member : members[0];
    }

    /// <summary>
    /// Returns the constructor of the translated declaring type that takes the given argument types.
    /// </summary>
    public ConstructorInfo TranslateConstructor(ConstructorInfo constructor, Type[] argTypes) {
      // a NewExpression of a value type without arguments has no constructor.
      if (constructor == null) return null;
      var declaringType = constructor.DeclaringType;
      var newDeclaringType = TranslateType(declaringType);
      var paramTypes = constructor.GetParameters().Select(p => p.ParameterType);
      if (newDeclaringType == declaringType && paramTypes.SequenceEqual(argTypes)) return constructor;
      return newDeclaringType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, argTypes, null) ?? constructor;
    }

    private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    private Dictionary<Type, Type> _typeMap = new Dictionary<Type, Type>();
  }
}
