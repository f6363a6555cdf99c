/*
 * Collects entity and complex-object types from an assembly, leaves out those with a nested
 * PropertyMetadata class that has DataEntityProperty fields, and sorts the rest by simple type
 * name. One variant uses runtime type identity; the other compares full type names, which also
 * matches types loaded from another copy of the defining assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FensaFen.EntityModel.Edm {
  internal static class EdmHelperFns {

    public static List<Type> GetCodeFirstEntityTypes(Assembly assembly) {
      var types = assembly.GetTypes()
        .Where(t => typeof(IEntity).IsAssignableFrom(t) || typeof(IComplexObject).IsAssignableFrom(t))
        .Where(t => {
          // A type is excluded only if some nested PropertyMetadata class has at least one field
          // of a DataEntityProperty type.
          var nestedTypes = t.GetNestedTypes().Where(nt => nt.Name.Equals("PropertyMetadata"));
          var hasMetadataType = nestedTypes.Any(mt => mt.GetFields().Any(fld => typeof(DataEntityProperty).IsAssignableFrom(fld.FieldType)));
          return !hasMetadataType;
        })
        .OrderBy(t => t.Name).ToList();
      return types;
    }

    /// <summary>
    /// Compares types by full name: for an interface t1 it searches t2's interface list; otherwise
    /// it walks t2's base chain and stops at Object without comparing it, so t2 = Object gives
    /// false.
    /// </summary>
    public static bool IsAssignableFromByName(this Type t1, Type t2) {
      if (t1.IsInterface) { // Can't use the inheritance chain for interfaces
        return t2.GetInterfaces().Select(t => t.FullName).Contains(t1.FullName);
      } else {
        while (t2.FullName != typeof(Object).FullName) {
          if (t1.FullName == t2.FullName) return true;
          t2 = t2.BaseType;
        }
        return false;
      }
    }

    public static List<Type> GetCodeFirstEntityTypesByName(Assembly assembly) {
      var types = assembly.GetTypes()
        .Where(t => IsAssignableFromByName(typeof(IEntity), t) || IsAssignableFromByName(typeof(IComplexObject), t))
        .Where(t => {
          var nestedTypes = t.GetNestedTypes().Where(nt => nt.Name.Equals("PropertyMetadata"));
          var hasMetadataType = nestedTypes.Any(mt => mt.GetFields().Any(fld => IsAssignableFromByName(typeof(DataEntityProperty), fld.FieldType)));
          return !hasMetadataType;
        })
        .OrderBy(t => t.Name).ToList();
      return types;
    }
  }
}
