using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// A helper class that compactly describes a <see cref="MethodBase"/>.
  /// </summary>
  internal class MethodSignature {
    /// <summary>
    /// Constructs a <see cref="MethodSignature"/> instance from a <see cref="MethodBase"/> instance.
    /// </summary>
    /// <param name="method">Where to get the info.</param>
    public MethodSignature(MethodInfo method) {
      Name = method.Name;
      ReturnElementType = TypeFns.GetElementType(method.ReturnType);
      ParameterTypes = method.GetParameters().Select(pi => pi.ParameterType).ToArray();
    }

    /// <summary>
    /// Constructs a <see cref="MethodSignature"/> instance from a <see cref="MethodBase"/> instance
    /// with an alternate name.
    /// </summary>
    /// <param name="method">Where to get the info.</param>
    /// <param name="publicName">The alternate name for the method. </param>
    public MethodSignature(MethodInfo method, string publicName) {
      Name = publicName;
      ReturnElementType = TypeFns.GetElementType(method.ReturnType);
      ParameterTypes = method.GetParameters().Select(pi => pi.ParameterType).ToArray();
    }

    /// <summary>
    /// Constructs a <see cref="MethodSignature"/> instance from the parameters.
    /// </summary>
    /// <param name="name">The method name.</param>
    /// <param name="returnElementType">The method return element type.</param>
    /// <param name="parameterTypes">The method's parameter types.</param>
    public MethodSignature(string name, Type returnElementType, IEnumerable<Type> parameterTypes) {
      Name = name;
      ReturnElementType = returnElementType;
      ParameterTypes = parameterTypes.ToArray();
    }

    /// <summary>
    /// Constructs a <see cref="MethodSignature"/> instance from the parameters.
    /// </summary>
    /// <param name="name">The method name.</param>
    /// <param name="returnElementType">The method return element type.</param>
    /// <param name="parameterTypes">The method's parameter types.</param>
    public MethodSignature(string name, Type returnElementType, params Type[] parameterTypes) {
      Name = name;
      ReturnElementType = returnElementType;
      ParameterTypes = parameterTypes;
    }

    /// <summary>
    /// Returns whether the other <see cref="MethodSignature"/> is 'compatible' with this one.
    /// This means that the method names are the same and each parameter type is either the same type or
    /// is a base type(class or interface) of the parameter type being checked. The ReturnElementType of this
    /// method must also be either the same type or a base type of the ReturnElementType being checked, meaning
    /// the return type of the checked method can be assigned to a variable with this method's return element type.
    /// </summary>
    /// <param name="other">The signature to check.</param>
    /// <returns>True if the other signature is compatible with this one.</returns>
    public bool IsCompatibleWith(MethodSignature other) {
      // Compatibility is directional. The requested signature's types must be assignable to this
      // probed method's types, so a probed method taking Object accepts a request with String.
      if (!Name.Equals(other.Name)) return false;
      if (!other.ReturnElementType.IsCompatibleWith(ReturnElementType)) return false;
      // The arity check must come before the indexed comparison below, or other.ParameterTypes[i]
      // could go out of range.
      if (ParameterTypes.Length != other.ParameterTypes.Length) return false;
      return ParameterTypes.All((t, i) => other.ParameterTypes[i].IsCompatibleWith(t));
    }

    /// <summary>
    /// Returns whether another object is a MethodSignature with the same Name, ReturnElementType, and ParameterTypes.
    /// </summary>
    /// <param name="obj">The object to compare.</param>
    /// <returns>True if the other object is a matching MethodSignature.</returns>
    public override bool Equals(object obj) {
      var other = obj as MethodSignature;
      if (other == null) return false;
      // Equality is exact on all three parts, which GetUdtQueryMethod relies on for its fast
      // dictionary lookup before falling back to compatibility.
      return (Name.Equals(other.Name)) && ReturnElementType.Equals(other.ReturnElementType) &&ParameterTypes.SequenceEqual(other.ParameterTypes);
    }

    /// <summary>
    /// Returns a hascode derived from the Name, ReturnElementType, and ParameterTypes.
    /// </summary>
    /// <returns>The derived hashcode.</returns>
    public override int GetHashCode() {
      // XOR-combining the parts stays consistent with Equals, because equal signatures have equal
      // names, element types and parameter sequences.
      return Name.GetHashCode() ^ ReturnElementType.GetHashCode() ^ ParameterTypes.GetAggregateHashCode();
    }

    private string Name { get; set; }
    private Type[] ParameterTypes { get; set; }
    private Type ReturnElementType { get; set; }

  }
}
