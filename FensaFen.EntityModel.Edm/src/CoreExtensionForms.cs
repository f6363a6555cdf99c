using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// The extension-method forms in which this assembly calls FensaFen.Core's TypeFns,
  /// MemberInfoFns and sequence helpers; each hands on to the Core member of the same name.
  /// </summary>
  internal static class CoreExtensionForms {

    public static bool IsPredefinedType(this Type type, bool checkNullable = false) {
      return TypeFns.IsPredefinedType(type, checkNullable);
    }

    public static Type GetNullableType(this Type type) {
      return TypeFns.GetNullableType(type);
    }

    public static MethodInfo FindMethod(this Type type, string methodName, BindingFlags flags, Type[] genericArgs, Type[] parameterTypes) {
      return TypeFns.FindMethod(type, methodName, flags, genericArgs, parameterTypes);
    }

    public static Func<Object, Object> BuildPropertyGetMemoized(this PropertyInfo property) {
      return MemberInfoFns.BuildPropertyGetMemoized(property);
    }

    public static Action<Object, Object> BuildPropertySetMemoized(this PropertyInfo property) {
      return MemberInfoFns.BuildPropertySetMemoized(property);
    }

    public static Object FastMethodInvoke(this Object instance, MethodInfo method, params Object[] args) {
      return MemberInfoFns.FastMethodInvoke(instance, method, args);
    }

    /// <summary>True when every item passes the test, which is also given the item's index.</summary>
    public static bool All<T>(this IEnumerable<T> items, Func<T, int, bool> predicate) {
      return !items.Where((item, i) => !predicate(item, i)).Any();
    }

    /// <summary>Index of the first item that passes the test, or -1.</summary>
    public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> predicate) {
      var index = 0;
      foreach (var item in items) {
        if (predicate(item)) return index;
        index++;
      }
      return -1;
    }
  }
}
