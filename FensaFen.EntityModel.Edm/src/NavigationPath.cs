using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Represents a connected path from a root type to a related entity type.
  /// </summary>
  public class NavigationPath {

    /// <summary>
    /// Create a new NavigationPath.
    /// </summary>
    /// <param name="rootType">The paths root entity type.</param>
    /// <param name="propertyPath">The property path to the related entity type.</param>
    public NavigationPath(Type rootType, string propertyPath) {
      RootType = rootType;
      // The whole path is resolved here, so a bad segment throws ArgumentException from the
      // constructor.
      Properties = GetPropertiesForPath(rootType, propertyPath).ToList();
      BuildPropertyGetters();
    }

    private NavigationPath(Type rootType, IEnumerable<PropertyInfo> orderedProperties) {
      RootType = rootType;
      Properties = orderedProperties.ToList();
      BuildPropertyGetters();
    }

    /// <summary>
    /// Creates a NavigationPath from a list of properties that are not connected or have the wrong order  
    /// </summary>
    /// <param name="rootType">Path root type.</param>
    /// <param name="properties">List of properties for path.</param>
    /// <returns>A connected navigation path or null.</returns>
    public static NavigationPath BuildNavigationPath(Type rootType, IEnumerable<PropertyInfo> properties) {
      var path = ConnectNavigationProperties(rootType, properties.ToList());
      if (path.Count == 0) {
        return null;
      } else {
        return new NavigationPath(rootType, path);
      }
    }

    /// <summary>
    /// Depth-first search for an order that chains every property from rootType. Each level
    /// consumes one property, so the result is either the full chain or empty. Example: with
    /// properties {Order.Customer, Customer.Address} and root Order, Customer is taken first, then
    /// Address is resolved from Customer.
    /// </summary>
    private static List<PropertyInfo> ConnectNavigationProperties(Type rootType, List<PropertyInfo> properties) {
      var connectedProperties = new List<PropertyInfo>();
      foreach (var pinfo in properties) {
        var pinfoFound = false;
        PropertyInfo realPInfo;
        // IsAssignableFrom lets a property declared on a base type match a derived root.
        if (pinfo.DeclaringType.IsAssignableFrom(rootType)) {
          realPInfo = pinfo;
          pinfoFound = true;
        } else {
          // pInfo may be a property on the 1 end of a 1-* relationship
          realPInfo = EdmMetadataHelper.Instance.GetInverseNavigationProperty(pinfo);
          // The inverse only counts when its declaring type is exactly rootType; a base type of
          // rootType is not accepted here.
          if (realPInfo != null && rootType == realPInfo.DeclaringType) {
            pinfoFound = true;
          }
        }
        if (pinfoFound) {
          connectedProperties.Add(realPInfo);
          // The last remaining property has been placed, which ends the chain successfully.
          if (properties.Count == 1) {
            return connectedProperties;
          }
          var remainderType = GetItemType(realPInfo);
          var remainder = new List<PropertyInfo>(properties);
          // The original pinfo is removed, not realPInfo, because the list holds the caller's
          // properties even when the inverse was used.
          remainder.Remove(pinfo);
          var remainderProperties = ConnectNavigationProperties(remainderType, remainder);
          // A dead end backtracks: drop this choice and try the next property at the same level.
          if (remainderProperties.Count == 0) {
            connectedProperties.Remove(realPInfo);
          } else {
            connectedProperties.AddRange(remainderProperties);
            return connectedProperties;
          }
        }
      }
      return connectedProperties;
    }

    /// <summary>
    /// Overridden method. Returns a string representation of the property path.
    /// </summary>
    public override string ToString() {
      return ToPropertyPath();
    }

    /// <summary>
    /// Returns the root entity type corresponding to this NavigationPath.  This is the
    /// entity type from which this navigation path starts.
    /// </summary>
    public Type RootType { get; private set; }

    /// <summary>
    /// Returns a string representation of this path, using the property names.
    /// </summary>
    public string ToPropertyPath() {
      // Every name gets a leading dot, which Substring(1) strips, so "A.B" comes out rather than
      // ".A.B". An empty Properties list would make Substring throw.
      var tmp = Properties.Aggregate(string.Empty, (result, pi) => result + "." + pi.Name);
      return tmp.Substring(1);
    }

    /// <summary>
    /// Returns a list of functions that recursively access the values of each property
    /// in the specified path
    /// </summary>
    public List<Func<object, object>> PropertyGetters { get; private set; }

    /// <summary>
    /// Returns a list of property infos corresponding to the property path.
    /// </summary>
    public List<PropertyInfo> Properties { get; private set; }

    /// <summary>
    /// Returns whether this NavigationPath is a subset of another NavigationPath
    /// </summary>
    public bool IsSubsetOf(NavigationPath navPath) {
      // Prefix test: a path is a subset only if its properties match the other path's first
      // properties in the same order.
      if (Properties.Count > navPath.Properties.Count) {
        return false;
      }
      var result = Properties.All((p, i) => p == navPath.Properties[i]);
      return result;
    }

    /// <summary>
    /// Returns whether a path contains properties of the root type at any level.
    /// </summary>
    public bool ContainsRootType() {
      return Properties.Any(pi => GetItemType(pi) == RootType);
    }

    private IEnumerable<PropertyInfo> GetPropertiesForPath(Type entityType, string propertyPath) {
      var propNames = propertyPath.Split(new char[] { '.' });
      foreach (var propName in propNames) {
        var pinfo = TypeFns.FindPropertyCached(entityType, propName);
        if (pinfo == null) {
          var msg = string.Format("Query Include error - Unable to resolve property path of '{0}' from entity type of '{1}'", propertyPath, entityType.ToString());
          throw new ArgumentException(msg);
        }
        // Collection properties advance to their element type, so the next segment is looked up on
        // the item type.
        entityType = GetItemType(pinfo);
        // The iterator is lazy; the check and throw happen when the constructor calls ToList.
        yield return pinfo;
      }
    }

    private void BuildPropertyGetters() {
      PropertyGetters = Properties.Select(p => p.BuildPropertyGetMemoized()).ToList();
    }

    /// <summary>
    /// Returns the "item" type from a given PropertyInfo.  If the property represents
    /// a collection, then the item type of the collection is returned.  Otherwise the
    /// type of the property is returned.
    /// </summary>
    public static Type GetItemType(PropertyInfo pinfo) {
      var entityType = pinfo.PropertyType;
      // Arrays use their element type. Other generics use the first type argument, so a
      // non-collection generic such as Nullable<int> yields int.
      if (entityType.HasElementType) {
        entityType = entityType.GetElementType();
      } else if (entityType.IsGenericType) {
        entityType = entityType.GetGenericArguments()[0];
      }
      return entityType;
    }
  }
}
