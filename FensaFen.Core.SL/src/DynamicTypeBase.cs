using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Core {

  /// <summary>
  /// A dynamically typed base class that supports value equality.
  /// </summary>
  /// <remarks>
  /// Value equality comparisons work by inspecting all public properties on the type.
  /// Minor modifications to a projection type, or "out" types in s Select(... ) call can thus change the equality semantics,
  /// Works a lot like anonymous type equality comparison.
  /// </remarks>
  public abstract class DynamicTypeBase {

    /// <summary>
    /// Ctor.
    /// </summary>
    public DynamicTypeBase() { }

    /// <summary>
    /// Performs value equality by using each public property on the type to check for equality.
    /// </summary>
    /// <param name="obj">Object con compare to this instance.</param>
    /// <returns><c>true</c> if the objects are equal; <c>false</c> otherwise.</returns>
    public override bool Equals(Object obj) {

      if (obj == null) { return false; }
      // Instances of different runtime types are never equal, even when their property values
      // match, so the shared deconstructor below always fits both objects.
      if (obj.GetType() != GetType()) { return false; }

      // Values are compared in the order the deconstructor yields them, so both sides must come
      // from the same function for the same type.
      var deconstructFn = GetDeconstructorFunc(GetType());
      var a = deconstructFn(this);
      var b = deconstructFn(obj);
      var result = a.SequenceEqual(b);
      return result;

    }

    /// <summary>
    /// Calculates a hashcode for this instance using each public property on the type.
    /// </summary>
    /// <returns>Hashcode for this instance.</returns>
    public override int GetHashCode() {

      var deconstructFn = GetDeconstructorFunc(GetType());
      var a = deconstructFn(this);
      // The hash is built from the same property values Equals compares, so equal instances give
      // equal hashes as long as those values do not change.
      var result = EnumerableFns.GetAggregateHashCode(a);
      return result;
    }

    private Func<object, object[]> GetDeconstructorFunc(Type type) {
      Func<object,object[]> fn = null;
      // The cache is static and shared by every derived type, so all reads and writes go through
      // this lock; each type's function is built once and reused.
      lock (__deconstructorMap) {
        if (!__deconstructorMap.TryGetValue(type, out fn)) {
          fn = AnonymousFns.BuildDeconstructorFunc(type, false);
          __deconstructorMap[type] = fn;
        }
      }
      return fn;
    }

    private static Dictionary<Type, Func<object, object[]>> __deconstructorMap = new Dictionary<Type,Func<object,object[]>>();

  }


}
