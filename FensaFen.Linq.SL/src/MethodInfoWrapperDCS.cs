/*
 * Wraps a MethodInfo so it can cross DataContract serialization as data instead of as a reflection
 * object. Setting MethodInfo runs Initialize, which records the return type and generic arguments
 * here, while the base records the rest. Reading MethodInfo calls the base Restore. FindMember
 * overrides a base hook and looks the method up again on the declaring type by name, generic
 * argument types and parameter types. Equality and hashing compare the recorded parts rather than
 * the live MethodInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// DataContract serializable version of the MethodInfo object
  /// </summary>
  [DataContract]
  public class MethodInfoWrapperDCS : MethodBaseWrapperDCS, IMethodInfoWrapper {

    public static MethodInfoWrapperDCS Create(MethodInfo methodInfo) {
      return new MethodInfoWrapperDCS { MethodInfo = methodInfo };
    }

    /// <summary>
    /// Protected, so code outside the hierarchy builds instances through Create.
    /// </summary>
    protected MethodInfoWrapperDCS() { }

    public MethodInfo MethodInfo {
      get {
        return (MethodInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    [DataMember]
    public ITypeWrapper ReturnTypeWrapper { get; set; }

    [DataMember]
    public List<ITypeWrapper> GenericArgsTypeWrappers { get; set; }

    protected void Initialize(MethodInfo methodInfo) {
      base.Initialize(methodInfo);
      // For a null MethodInfo the return and generic argument wrappers are left unset and stay
      // null.
      if (IsNull) return;
      ReturnTypeWrapper = new TypeWrapperSL(methodInfo.ReturnType);
      // A non-generic method yields an empty list, not null.
      GenericArgsTypeWrappers = methodInfo.GetGenericArguments()
        .Select(t => new TypeWrapperSL(t)).Cast<ITypeWrapper>().ToList<ITypeWrapper>();
    }

    protected override MemberInfo FindMember() {
      var bindingFlags = BindingFlags.Public | BindingFlags.Instance |
                         BindingFlags.Static | BindingFlags.DeclaredOnly;
      var methodInfo = DeclaringTypeWrapper.Type.FindMethod(
        Name,
        bindingFlags,
        GenericArgsTypeWrappers.Select(w => w.Type).ToArray(),
        ParameterTypeWrappers.Select(w => w.Type).ToArray()
        );
      // A missing match is an error rather than a null result.
      if (methodInfo == null)
        throw new Exception("Unable to locate Method: " + Name);
      return methodInfo;
    }

    public override bool Equals(object obj) {
      if (this == obj) return true;
      var other = obj as MethodInfoWrapperDCS;
      if (other == null) return false;
      // Generic and parameter wrapper lists must match element by element in the same order, so
      // the same method with reordered parameters compares unequal.
      return Name.Equals(other.Name) &&
        ReturnTypeWrapper.Equals(other.ReturnTypeWrapper) &&
        DeclaringTypeWrapper.Equals(other.DeclaringTypeWrapper) &&
        GenericArgsTypeWrappers.SequenceEqual(other.GenericArgsTypeWrappers) &&
          ParameterTypeWrappers.SequenceEqual(other.ParameterTypeWrappers);
    }

    public override int GetHashCode() {
      // XOR of the part hashes keeps this consistent with Equals: wrappers equal in every compared
      // part hash alike.
      return Name.GetHashCode() ^
        ReturnTypeWrapper.GetHashCode() ^
        DeclaringTypeWrapper.GetHashCode() ^
        GenericArgsTypeWrappers.GetAggregateHashCode() ^
        ParameterTypeWrappers.GetAggregateHashCode();
    }
  }

}
