/*
 * Gives runtime-generated types value-based equality: two instances are equal when they share the
 * exact runtime type and their deconstructed property values match in order, and the hash combines
 * those same values. Deconstructor delegates are built once per type and cached in a shared static
 * dictionary.
 */
using FensaFen.Core.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Core {
  public abstract class DynamicTypeBase {
    public DynamicTypeBase() {
    }

    public override bool Equals(object obj) {
      if (obj == null) {
        return false;
      }

      // Exact type match, so instances closed over different generic arguments are never equal.
      if (obj.GetType() != this.GetType()) {
        return false;
      }

      var deconstructorFn = GetDeconstructorFunc(this.GetType());
      var target = deconstructorFn(this);
      var result = deconstructorFn(obj);

      // Compares element by element with default equality, so order matters.
      return target.SequenceEqual(result);
    }

    public override int GetHashCode() {
      var deconstructorFn = GetDeconstructorFunc(this.GetType());
      var target = deconstructorFn(this);
      return EnumerableFns.GetAggregateHashCode(target);
    }

    private Func<object, object[]> GetDeconstructorFunc(Type type) {
      Func<object, object[]> fn;
      // The cache is static and shared across threads, so lookup and insert happen under one lock.
      lock (__deconstructorMap) {
        if (!__deconstructorMap.TryGetValue(type, out fn)) {
          fn = AnonymousFns.BuildDeconstructorFunc(type, false);
          __deconstructorMap[type] = fn;
        }
      }
      return fn;
    }

    private static Dictionary<Type, Func<object, object[]>> __deconstructorMap = new Dictionary<Type, Func<object, object[]>>();
  }
}
