using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

    /// <summary>
    /// Serialized under the short contract name "PwERelation" with member names "n", "r1" and "r2",
    /// so renaming these contract names breaks data exchanged with peers that use the existing
    /// names.
    /// </summary>
    [DataContract(Name = "PwERelation", Namespace = DataContractNamespaces.NameSpace2009V1)]
    public class EntityRelation {

        /// <summary>
        /// Construct an one-to-many EntityRelation between two types and one more DataProperties representing the relational fk or pk columns
        /// </summary>
        /// <param name="role1Type"></param>
        /// <param name="role2Type"></param>
        /// <param name="role1Properties"></param>
        /// <param name="role2Properties"></param>
        /// <param name="role1Multiplicity"></param>
        /// <param name="role2Multiplicity"></param>
        /// <param name="role1OnDeleteMode"></param>
        /// <param name="role2OnDeleteMode"></param>
        /// <param name="shouldUpdateMetadataStore"></param>
        public EntityRelation(Type role1Type, Type role2Type, DataEntityProperty[] role1Properties, 
                            DataEntityProperty[] role2Properties, Multiplicity role1Multiplicity,
                            Multiplicity role2Multiplicity, OnDeleteMode role1OnDeleteMode, 
                            OnDeleteMode role2OnDeleteMode, String relationName, bool shouldUpdateMetadataStore = true) {
            // Both roles must be built before the name is derived, because BuildNameIfEmpty reads
            // Role1.EntityType and Role2.EntityType when no name is given.
            Role1 = new EntityRelationRole(this,
                                        QueryDirection.ToRole1,
                                        role1Type, 
                                        role1Properties, 
                                        role1Multiplicity, 
                                        role1OnDeleteMode, 
                                        EntityReferenceStrategy.Default);
            Role2 = new EntityRelationRole(this,
                                        QueryDirection.ToRole2,
                                        role2Type, 
                                        role2Properties, 
                                        role2Multiplicity, 
                                        role2OnDeleteMode, 
                                        EntityReferenceStrategy.Default);
            // UpdateOnDeleteMode runs only after both roles exist, so each role can see its
            // counterpart when it settles its delete mode.
            Role1.UpdateOnDeleteMode();
            Role2.UpdateOnDeleteMode();
            // Name, then Namespace, then RelationName must be set in this order, because the fully
            // qualified name is built from the other two.
            Name = BuildNameIfEmpty(relationName);
            // The namespace comes from the Role1 type only, so a relation between types in two
            // namespaces is registered under the Role1 namespace.
            Namespace = role1Type.Namespace;
            RelationName = GetFullyQualifiedRelationName(Namespace, Name);
            // Registration comes last, because the duplicate check compares by RelationName, which
            // must already be set.
            UpdateAndCheckRelation(shouldUpdateMetadataStore);
        }

        /// <summary>
        /// Construct an EntityRelation between 2 EntityTypes
        /// </summary>
        /// <param name="role1Type"></param>
        /// <param name="role2Type"></param>
        /// <param name="role1Multiplicity"></param>
        /// <param name="role2Multiplicity"></param>
        /// <param name="role1OnDeleteMode"></param>
        /// <param name="role2OnDeleteMode"></param>
        /// <param name="shouldUpdateMetadataStore"></param>
        public EntityRelation(Type role1Type, Type role2Type, Multiplicity role1Multiplicity,
                            Multiplicity role2Multiplicity, OnDeleteMode role1OnDeleteMode,
                            OnDeleteMode role2OnDeleteMode, String relationName, bool shouldUpdateMetadataStore = true) {
            // This overload passes no key properties, so the roles are built without foreign or
            // primary key columns, which is the shape IsManyToMany detects.
            Role1 = new EntityRelationRole(this,
                                        QueryDirection.ToRole1,
                                        role1Type,
                                        role1Multiplicity, 
                                        role1OnDeleteMode, 
                                        EntityReferenceStrategy.Default);
            Role2 = new EntityRelationRole(this,
                                        QueryDirection.ToRole2,
                                        role2Type,
                                        role2Multiplicity, 
                                        role2OnDeleteMode, 
                                        EntityReferenceStrategy.Default);
            Role1.UpdateOnDeleteMode();
            Role2.UpdateOnDeleteMode();
            Name = BuildNameIfEmpty(relationName);
            Namespace = role1Type.Namespace;
            RelationName = GetFullyQualifiedRelationName(Namespace, Name);
            UpdateAndCheckRelation(shouldUpdateMetadataStore);
        }

        private void UpdateAndCheckRelation(bool shouldUpdateMetadataStore) {
            // This will add the relation to the MetadataStore
            if (!shouldUpdateMetadataStore) return;
            // The lookup uses false for the short-name flag, so the check is against the fully
            // qualified RelationName.
            var existingRel = MetadataStore.GetEntityRelation(RelationName, false);
            if (existingRel != null) {
                // Equals compares only RelationName, so re-registering any relation with the same
                // name is accepted silently and the new instance is not stored.
                if (!this.Equals(existingRel)) {
                    // Only an existing entry that compares unequal reaches this throw.
                    throw new ArgumentException("RelationNames must be unique within an EntityMetadataStore.Instance.");
                }
                return;
            }
          
            MetadataStore.UpdateRelation(this);
        }

        /// <summary>
        /// The name of the relation - required and must be unique within the scope of an EntityMetadataStore.Instance. Generally the name is
        /// the name of the RelationalProperty on the Entity (e.g. "Invoice")
        /// </summary>
        [DataMember(Name = "n")]
        public String RelationName { get; internal set; }

        /// <summary>
        /// The suffix Name of the Fully-Qualified RelationName.
        /// </summary>
        [DataMember]
        public String Name { get; internal set; }

        /// <summary>
        /// The Namespace of Fully-Qualified RelationName. Same as the Namespace of each of the EntityTypes that make up the 2 roles 
        /// of the EntityRelation.
        /// </summary>
        [DataMember]
        public String Namespace { get; internal set; }
 
        /// <summary>
        /// The Role1 of the underlying relation.
        /// </summary>
        [DataMember(Name = "r1")]
        public EntityRelationRole Role1 { get; internal set; }

        /// <summary>
        /// The Role2 of the underlying relation.
        /// </summary>
        [DataMember(Name = "r2")]
        public EntityRelationRole Role2 { get; internal set; }

        /// <summary>
        /// Returns an array of the Roles.
        /// </summary>
        public EntityRelationRole[] Roles {
            get {
                return new EntityRelationRole[] { Role1, Role2 };
            }
        }

        /// <summary>
        /// Returns the links to Role1 and Role2.
        /// </summary>
        public EntityRelationLink[] Links {
            get {
                return new EntityRelationLink[] { Role1.Link, Role2.Link };
            }
        }

        /// <summary>
        /// Returns true if this is a many-to-many relation.
        /// </summary>
        public bool IsManyToMany {
            // Only Role1 is inspected, so a relation counts as many-to-many exactly when Role1 has
            // no key properties.
            get { return Role1.Properties.Length == 0; }
        }

        /// <summary>
        /// Returns the EntityRelationLink to Role1.
        /// </summary>
        public EntityRelationLink ToRole1Link {
            get { return Role1.Link; }
        }

        /// <summary>
        /// Returns the EntityRelationLink to Role2.
        /// </summary>
        public EntityRelationLink ToRole2Link {
            get { return Role2.Link; }
        }

        /// <summary>
        /// Returns the role targeted by the specified QueryDirection.
        /// </summary>
        /// <param name="direction"></param>
        /// <returns></returns>
        public EntityRelationRole GetRole(QueryDirection direction) {
            // Any direction other than ToRole2 maps to Role1.
            if (direction == QueryDirection.ToRole2) {
                return Role2;
            }
            return Role1;
        }

        /// <summary>
        /// Tests the specified object for equality with this EntityRelation.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            if (obj == this) return true;
            var other = obj as EntityRelation;
            if (other == null) return false;
            // Identity is the fully qualified RelationName alone, so two relations with different
            // roles but the same name are equal, and GetHashCode must stay consistent with this.
            return RelationName.Equals(other.RelationName);
        }

        /// <summary>
        /// Returns the hashcode for this EntityRelation.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            return RelationName.GetHashCode();
        }

        /// <summary>
        /// Returns the message in string format.
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // Renders as "EntityRelation: Order(Id)=OrderDetail(OrderId)", listing the key
            // properties of each role separated by commas.
            StringBuilder sb = new StringBuilder();
            sb.Append("EntityRelation: ");
 
            sb.Append(Role1.EntityType.Name);
            sb.Append("(");
            for (int i = 0; i < Role1.Properties.Length; i++) {
                if (i > 0) {
                    sb.Append(",");
                }
                sb.Append(Role1.Properties[i].Name);
            }
            sb.Append(")");

            sb.Append("=");

            sb.Append(Role2.EntityType.Name);
            sb.Append("(");
            for (int i = 0; i < Role2.Properties.Length; i++) {
                if (i > 0) {
                    sb.Append(",");
                }
                sb.Append(Role2.Properties[i].Name);
            }
            sb.Append(")");
            
            return sb.ToString();
        }

        /// <summary>
        /// Given a specfied EntityType and a QueryDirection return the name of the associated navigation property.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="queryDirection"></param>
        /// <returns></returns>
        internal String GetRelationPropertyName(Type type, QueryDirection queryDirection) {
            EntityMetadata emd = EntityMetadataStore.Instance.GetEntityMetadata(type);
            // A relation with no matching navigation property on the type yields an empty string
            // instead of null.
            var navProp = emd.NavigationProperties.FirstOrDefault(np => np.RelationName == RelationName && np.QueryDirection == queryDirection);
            if (navProp == null) {
                return String.Empty;
            } else {
                return navProp.Name;
            }
        }

        internal static string GetFullyQualifiedRelationName(Type t, string name) {
            return GetFullyQualifiedRelationName(t.Namespace, name);
        }

        internal static string GetFullyQualifiedRelationName(string ns, string name) {
            // Joins with a dot, for example "Sales.Model" and "OrderLines" give
            // "Sales.Model.OrderLines"; a null namespace leaves the name starting with a dot.
            return String.Format("{0}.{1}", ns, name);
        }

        private static EntityMetadataStore MetadataStore {
            get { return EntityMetadataStore.Instance; }
        }

        private String BuildNameIfEmpty(String name) {
            if (!String.IsNullOrEmpty(name)) return name;
            // try to come up with a qualifier that will make the name unique.
            name = Role1.EntityType.Name + Role2.EntityType.Name + "_" + GetUniqueQualifier();
            // Dots are replaced so the generated name adds no extra segments when qualified with
            // the namespace.
            name = name.Replace('.', '_');
            return name;
        }

        private static String GetUniqueQualifier()
        {
            String uniqueQualifier;
            // The shared store instance serves as the lock object so that concurrent constructions
            // never receive the same counter value.
            lock (MetadataStore)
            {
                uniqueQualifier = __uniqueId++.ToString();
            }
            return uniqueQualifier;
        }

 
#region Type registration methods

        /// <summary>
        /// Scans an assembly registering all entity relations found.
        /// </summary>
        /// <param name="assembly"></param>
        public static void InitializeEntityRelations(Assembly assembly) {
            MetadataStore.InitializeEntityRelations(assembly);
        }

        /// <summary>
        /// Get an EntityRelation given a 'RelationName', which will include full namespace qualification.
        /// </summary>
        /// <param name="relationName"></param>
        /// <returns>Will return null if the relation is unknown.</returns>
        public static EntityRelation GetEntityRelation(string relationName) {
            // Casting null to Assembly selects the store overload that takes an assembly rather
            // than the boolean short-name overload.
            return  MetadataStore.GetEntityRelation(relationName, (Assembly)null);
        }

        /// <summary>
        /// Get an EntityRelation given a 'RelationName', which will include full namespace qualification.
        /// </summary>
        /// <param name="relationName"></param>
        /// <param name="useShortName">Use short names.</param>
        /// <returns>Will return null if the relation is unknown.</returns>
        public static EntityRelation GetEntityRelation(string relationName, bool useShortName)
        {
            return MetadataStore.GetEntityRelation(relationName, useShortName);
        }


        /// <summary>
        /// Return the EntityRelation associated with the specified type and RelationPropertyName.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="relationPropertyName"></param>
        /// <returns></returns>
        public static EntityRelation GetEntityRelation(Type entityType, String relationPropertyName) {
            return MetadataStore.GetEntityRelation(entityType, relationPropertyName);
        }

        /// <summary>
        /// All EntityRelations known to the EntityMetadataStore.Instance.
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<EntityRelation> GetEntityRelations() {
            return MetadataStore.GetEntityRelations();
        }

        /// <summary>
        /// Return all other entity relations known to the EntityMetadataStore.Instance related to the specified type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static IEnumerable<EntityRelation> GetEntityRelations(Type type) {
            return MetadataStore.GetEntityRelations(type);
        }

        /// <summary>
        /// Return all other entity relations known to the EntityMetadataStore.Instance related to the specified list of types.
        /// </summary>
        /// <param name="types"></param>
        /// <returns></returns>
        public static IEnumerable<EntityRelation> GetEntityRelations(IEnumerable<Type> types) {
            return MetadataStore.GetEntityRelations(types);
        }

        /// <summary>
        /// Returns the EntityRelationLink associated with a particular EntityType and relation property name.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="relationPropertyName"></param>
        /// <returns></returns>
        public static EntityRelationLink GetEntityRelationLink(Type entityType, String relationPropertyName) {
            return MetadataStore.GetEntityRelationLink(entityType, relationPropertyName);
        }

        /// <summary>
        /// A list of all assemblies with types that derive from EntityBase.
        /// </summary>
        public static List<Assembly> EntityAssemblies {
            get {
                return MetadataStore.EntityAssemblies;
            }

        }

        /// <summary>
        /// Get all related properties in the relation of a specified property.
        /// </summary>
        /// <param name="entityProperty"></param>
        /// <returns></returns>
        public static ReadOnlyCollection<DataEntityProperty> GetRelatedProperties(DataEntityProperty entityProperty)
        {
            return MetadataStore.GetRelatedProperties(entityProperty);
        }

#endregion

        /// <summary>
        /// Shared across all relations and incremented only under the lock in GetUniqueQualifier.
        /// </summary>
        private static int __uniqueId = 0;

    }
}
