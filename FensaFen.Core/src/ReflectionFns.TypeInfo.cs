using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {
  /// <summary>
  /// The members of the second ReflectionFns copy (src/Reflection/ReflectionFns.cs, namespace
  /// FensaFen.Core.Reflection, left out of the build) that the fuller copy lacks and callers use.
  /// </summary>
  public static partial class ReflectionFns {

    /// <summary>
    /// Returns the <see cref="TypeInfo"/> for this <c>Type</c>.
    /// </summary>
    public static TypeInfo GetTypeInfo(Type type) {
      return IntrospectionExtensions.GetTypeInfo(type);
    }

    /// <summary>
    /// Get the latest version of a type, matching case.
    /// </summary>
    public static Type GetLatestType(string pTypeName, bool pThrowOnError) {
      return GetLatestType(pTypeName, pThrowOnError, false);
    }
  }
}
