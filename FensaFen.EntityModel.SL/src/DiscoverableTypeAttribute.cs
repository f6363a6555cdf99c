/*
 * Marks classes, structs and enums with a bit-flag mode. HasMode reports whether a type, counting
 * inherited attributes, carries any of the requested mode bits.
 */
using FensaFen.Core;
using FensaFen.Linq;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FensaFen.EntityModel {
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
  public sealed class DiscoverableTypeAttribute : Attribute {
    public static bool HasMode(Type t, DiscoverableTypeMode mode) {
      var attrs = t.GetCustomAttributes(typeof(DiscoverableTypeAttribute), true).OfType<DiscoverableTypeAttribute>();
      // Any overlapping bit counts, so asking for KnownType also matches an attribute whose Mode
      // combines KnownType with other flags.
      var foundAttrs = attrs.Where(attr => (attr.Mode & mode) > 0);
      return foundAttrs.Any();
    }

    public DiscoverableTypeAttribute(DiscoverableTypeMode mode) {
      Mode = mode;
    }
    public DiscoverableTypeMode Mode { get; set; }
  }
}
