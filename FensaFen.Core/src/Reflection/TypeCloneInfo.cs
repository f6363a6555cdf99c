using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace FensaFen.Core.Reflection {
  /// <summary>
  /// What <see cref="ReflectionCloner"/> needs to know about a type: how to create it, which members
  /// to copy and which serialization callbacks to emulate.
  /// </summary>
  internal class TypeCloneInfo {

    public static TypeCloneInfo Create(Type type) {
      var info = new TypeCloneInfo { Type = type };
      var types = new List<Type>();
      // Walks from the type itself up to its topmost base, excluding object. types[0] is the type
      // itself.
      for (var t = type; t != null && t != typeof(object); t = t.BaseType) types.Add(t);
      // DeclaredOnly combined with the walk over each type also reaches private members of base
      // classes, which a single call on the derived type would miss.
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

      var members = new List<MemberInfo>();
      foreach (var t in types) {
        // Only readable and writable properties that are not indexers are copied.
        members.AddRange(t.GetProperties(flags)
          .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !IsIgnored(p)));
        // Readonly and [NonSerialized] fields are skipped, as are backing fields, because their
        // property already copies them.
        members.AddRange(t.GetFields(flags)
          .Where(f => !f.IsInitOnly && !f.IsNotSerialized && !IsIgnored(f) && !IsBackingField(f)));
      }
      info.MemberList = members;

      // Base class callbacks run first, as a serializer would call them.
      foreach (var t in Enumerable.Reverse(types)) {
        foreach (var m in t.GetMethods(flags)) {
          // Delegate.Combine appends, so with the reversed walk the base callbacks come first in
          // each chain.
          info.OnSerializing = Chain(info.OnSerializing, m, typeof(OnSerializingAttribute));
          info.OnSerialized = Chain(info.OnSerialized, m, typeof(OnSerializedAttribute));
          info.OnDeserializing = Chain(info.OnDeserializing, m, typeof(OnDeserializingAttribute));
          info.OnDeserialized = Chain(info.OnDeserialized, m, typeof(OnDeserializedAttribute));
        }
      }
      return info;
    }

    public Type Type { get; private set; }

    public IList<MemberInfo> MemberList { get; private set; }

    public Action<object, StreamingContext> OnSerializing { get; private set; }
    public Action<object, StreamingContext> OnSerialized { get; private set; }
    public Action<object, StreamingContext> OnDeserializing { get; private set; }
    public Action<object, StreamingContext> OnDeserialized { get; private set; }

    public object CreateInstance() {
      var ctor = Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      // A parameterless constructor, private ones included, runs when one exists. Otherwise the
      // object is created without running any constructor or field initializer.
      return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(Type);
    }

    private static bool IsIgnored(MemberInfo m) {
      return m.IsDefined(typeof(IgnoreDataMemberAttribute), true);
    }

    // Auto-property fields are copied through their property.
    private static bool IsBackingField(FieldInfo f) {
      return f.Name.StartsWith("<") && f.Name.EndsWith(">k__BackingField");
    }

    private static Action<object, StreamingContext> Chain(Action<object, StreamingContext> action, MethodInfo m, Type attrType) {
      if (!m.IsDefined(attrType, false)) return action;
      // Invoked by reflection with the context as the only argument. An exception thrown by the
      // callback surfaces wrapped in a TargetInvocationException.
      Action<object, StreamingContext> call = (o, sc) => m.Invoke(o, new object[] { sc });
      return action == null ? call : (Action<object, StreamingContext>)Delegate.Combine(action, call);
    }
  }
}
