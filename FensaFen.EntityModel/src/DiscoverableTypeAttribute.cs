using System;
using System.Linq;
using System.Reflection;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Marks a type as discoverable in the given <see cref="DiscoverableTypeMode"/>.
  /// </summary>
  /// <threadsafety static="true" instance="true" />
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
  public sealed class DiscoverableTypeAttribute : Attribute {
    
    /// <summary>
    /// Inherited attributes count too. A type matches when any of its attributes shares at least
    /// one flag with mode; a mode of zero never matches.
    /// </summary>
    public static bool HasMode(Type t, DiscoverableTypeMode mode) {
      var attrs = from attr in t.GetCustomAttributes(typeof(DiscoverableTypeAttribute), true).OfType<DiscoverableTypeAttribute>()
                  where ((attr.Mode & mode) > 0)
                  select attr;

      return attrs.Any();
    }
    
    /// <summary>
    /// Constructs an instance of this class with the given mode.
    /// </summary>
    /// <param name="mode">The mode.</param>
    public DiscoverableTypeAttribute(DiscoverableTypeMode mode) {
      Mode = mode;
    }

    /// <summary>
    /// A flag value; HasMode tests it with a bitwise AND.
    /// </summary>
    public DiscoverableTypeMode Mode { get; set; }
  }
}
