/*
 * Reads Entity Framework EDM metadata. It classifies a property's type, reads facets such as max
 * length, nullability and concurrency mode, and reads annotation metadata properties. It also
 * walks type hierarchies and navigation relationships. Every member is static, keeps no state and
 * reads only its arguments. A few helpers build on others: GetStoreGeneratedPattern uses
 * TryGetStringMetadataPropertySetting, IsValueType negates IsRefType, IsStoreFunction negates
 * IsCanonicalFunction, and GetSubtypesOf filters with IsSubtypeOf.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace FensaFen.EntityModel.Edm
{
    public static class EdmMetadataFns
    {
        /// <summary>
        /// Full annotation name, a namespace plus a local name. TryGetStringMetadataPropertySetting
        /// compares it with metadata property names by exact, case-sensitive equality.
        /// </summary>
        private const string STORE_GENERATED_PATTERN = "http://schemas.microsoft.com/ado/2009/02/edm/annotation:StoreGeneratedPattern";

        public static bool IsPrimitiveType(EdmProperty property)
        {
            return property.TypeUsage.EdmType is PrimitiveType;
        }

        public static bool IsComplexType(EdmProperty property)
        {
            return property.TypeUsage.EdmType is ComplexType;
        }

        public static bool IsEnumType(EdmProperty property)
        {
            return property.TypeUsage.EdmType is EnumType;
        }

        public static bool IsRefType(EdmProperty property)
        {
            // Only Binary and String primitives count as reference types. Complex, enum and other
            // non-primitive types return false, so IsValueType reports them as value types.
            var primitiveType = property.TypeUsage.EdmType as PrimitiveType;
            if (primitiveType == null) return false;
            var typeKind = primitiveType.PrimitiveTypeKind;
            return typeKind == PrimitiveTypeKind.Binary || typeKind == PrimitiveTypeKind.String;
        }

        public static bool IsValueType(EdmProperty property)
        {
            return !IsRefType(property);
        }

        public static StoreGeneratedPattern GetStoreGeneratedPattern(this EdmProperty item)
        {
            string storeGeneratedPattern;
            if (TryGetStringMetadataPropertySetting(item, STORE_GENERATED_PATTERN, out storeGeneratedPattern))
            {
                StoreGeneratedPattern value;
                // Parsing ignores case, so "identity" and "Identity" both give
                // StoreGeneratedPattern.Identity. A missing annotation or unparseable text falls
                // through to None.
                if (System.Enum.TryParse(storeGeneratedPattern, true, out value))
                {
                    return value;
                }
            }
            return StoreGeneratedPattern.None;
        }

        public static TypeUsage GetElementType(TypeUsage typeUsage)
        {
            if (typeUsage == null) return null;
            // Nested collections are unwrapped recursively, so a collection of collections of T
            // yields T's usage. A non-collection usage is returned unchanged.
            if (typeUsage.EdmType is CollectionType)
            {
                return GetElementType(((CollectionType)typeUsage.EdmType).TypeUsage);
            }
            else
            {
                return typeUsage;
            }

        }

        public static System.Type GetClrType(TypeUsage typeUsage)
        {
            if (typeUsage.EdmType is PrimitiveType)
            {
                return ((PrimitiveType)typeUsage.EdmType).ClrEquivalentType;
            }
            else
            {
                // Entity, complex, enum and collection types have no single primitive CLR
                // equivalent and map to object.
                return typeof(object);
            }
        }

        public static int? GetMaxLength(EdmProperty property)
        {
            Facet lengthFacet = null;
            // The facet name is matched ignoring case. Null is returned when the property is null,
            // the facet is absent, or the facet has no value.
            if (property != null && property.TypeUsage.Facets.TryGetValue(DbProviderManifest.MaxLengthFacetName, true, out lengthFacet))
            {
                if (lengthFacet != null)
                {
                    if (lengthFacet.IsUnbounded)
                    {

                        // An unbounded max length is reported as int.MaxValue so callers can still
                        // compare it numerically against a length.
                        return int.MaxValue;

                    }
                    else if (lengthFacet.Value != null)
                    {
                        // Unboxes the facet value, so it must be a boxed int.
                        return (int)lengthFacet.Value;
                    }
                }
            }

            return null;
        }

        public static ConcurrencyMode GetConcurrencyMode(this EdmProperty property)
        {
            Facet lengthFacet = null;
            // An absent facet gives None. A present facet's boxed value is cast straight to the
            // enum.
            if (property != null && property.TypeUsage.Facets.TryGetValue("ConcurrencyMode", true, out lengthFacet))
            {
                return (ConcurrencyMode)lengthFacet.Value;
            }

            return ConcurrencyMode.None;
        }

        public static bool IsNullable(this EdmProperty property)
        {
            return property != null && IsNullable(property.TypeUsage);
        }
        public static bool IsNullable(TypeUsage typeUsage)
        {
            Facet nullableFacet;
            // Returns false for a null usage or a missing Nullable facet; otherwise the facet's
            // boxed value is cast to bool.
            return typeUsage != null &&
                typeUsage.Facets.TryGetValue(DbProviderManifest.NullableFacetName, true, out nullableFacet) &&
                (bool)nullableFacet.Value;
        }


        public static bool IsPartOfKey(this EdmProperty property)
        {
            // Only properties whose declaring type is an entity type can be keys; complex type
            // members always return false.
            return property != null && property.DeclaringType.BuiltInTypeKind == BuiltInTypeKind.EntityType
                && ((EntityType)property.DeclaringType).KeyMembers.Contains(property);

        }

        internal static T TryGetValueForMetadataProperty<T>(MetadataItem item, string propertyName)
        {
            MetadataProperty prop;
            // Unlike TryGetStringMetadataPropertySetting, this lookup ignores case. A missing
            // property yields default(T), for example null or 0.
            return item.MetadataProperties.TryGetValue(propertyName, true, out prop) ? (T)prop.Value : default(T);
        }

        /// <summary>
        /// Return true if 'function' is recognized by the EDM; otherwise return false. 
        /// </summary>
        public static bool IsCanonicalFunction(EdmFunction function)
        {
            return function.NamespaceName == "Edm";
        }

        /// <summary>
        /// Return true if 'function' is stored in the underlying data store (i.e. not recognized by the EDM).
        /// </summary>
        public static bool IsStoreFunction(EdmFunction function)
        {
            return !IsCanonicalFunction(function);
        }

        internal static ParameterDirection ParameterModeToParameterDirection(ParameterMode mode)
        {
            switch (mode)
            {
                case ParameterMode.In:
                    return ParameterDirection.Input;
                case ParameterMode.InOut:
                    return ParameterDirection.InputOutput;
                case ParameterMode.Out:
                    return ParameterDirection.Output;
                case ParameterMode.ReturnValue:
                    return ParameterDirection.ReturnValue;
                default:
                    // Any value outside the four named modes, such as an integer cast to
                    // ParameterMode, throws.
                    throw new System.ArgumentException("unrecognized mode " + mode);
            }
        }

        public static NavigationProperty Inverse(NavigationProperty navProperty)
        {
            if (navProperty == null) return null;
            // The inverse is the other navigation property on the target entity type that shares
            // the same relationship object, compared by reference.
            var entityType = navProperty.ToEndMember.GetEntityType();
            // Yields null when the relationship is navigable from one end only. SingleOrDefault
            // throws if more than one property matches.
            return entityType.NavigationProperties.SingleOrDefault(n =>
            {
                return
                    ReferenceEquals(n.RelationshipType, navProperty.RelationshipType) &&
                    !ReferenceEquals(n, navProperty);
            });
        }

        /// <summary>
        /// Determines whether one object type derives from another.
        /// </summary>
        /// <param name="firstType">Type to test</param>
        /// <param name="secondType">Potential base type</param>
        /// <returns>True, if subtype is derived from base type, otherwise False</returns>
        public static bool IsSubtypeOf(EdmType firstType, EdmType secondType)
        {
            if (secondType == null)
            {
                // firstType cannot be a subtype of null.
                return false;
            }

            // The walk starts at the base type, so a type is not its own subtype. Example: for C :
            // B : A, IsSubtypeOf(C, A) checks B and then A and returns true, while IsSubtypeOf(A,
            // A) returns false.
            for (var type = firstType.BaseType;
                 type != null;
                 type = type.BaseType)
            {
                if (type == secondType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compiles a collection of subtypes of the specified type.
        /// </summary>
        public static IEnumerable<EntityType> GetSubtypesOf(EntityType type, ItemCollection itemCollection, bool includeAbstractTypes)
        {
            if (type != null)
            {
                // Every entity type in the collection is scanned, so indirect subtypes are
                // included. As an iterator, this runs only when the result is enumerated, and a
                // null type yields an empty sequence.
                var items = itemCollection.GetItems<EntityType>();
                foreach (var ety in items)
                {
                    if (!type.Equals(ety) && IsSubtypeOf(ety, type) &&
                        (includeAbstractTypes || !ety.Abstract))
                    {
                        yield return ety;
                    }
                }
            }
        }

        public static bool TryGetStringMetadataPropertySetting(MetadataItem item, string propertyName, out string value)
        {
            value = null;
            // The first property whose name matches exactly and case-sensitively wins.
            var propertySetting = item.MetadataProperties
                .FirstOrDefault(p => p.Name == propertyName);
            if (propertySetting != null)
            {
                // Returns false both when no property matches and when its value is null.
                value = (string)propertySetting.Value;
            }
            return value != null;
        }
    }
}
