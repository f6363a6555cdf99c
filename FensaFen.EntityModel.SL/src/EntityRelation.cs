using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  ///  Defines the nature of the entity relationship between two entity types.
  /// </summary>
  /// 
  /// <remarks>
  /// The <see cref="EntityRelation"/> is the definition of an entity relationship
  /// between two entity (CLR) types - generally these entity types will both be 
  /// <see cref="DataEntity"/> types, although
  /// this is not a requirement. <b>DevForce EntityRelations are always one-to-one or 
  /// one-to-many in nature, even in the case where the underlying database may define a 
  /// many-to-many relation (or no relation at all). 
  /// In such cases a DevForce entity model designer will split the 'many-to-many' relation
  /// found in the underlying database into a one-to-many relation and then, separately, a 
  /// many-to-one relation that is the 'inverse' of the one-to-many relation.</b>    
  /// </remarks>
  /// 
  /// <remarks>
  /// The direction of any EntityRelation is always from the 'one' entity or 'parent' to
  /// the 'many' entity or 'children'. The inverse relationship, from the 'many' entity
  /// or 'child' to the 'one' entity or 'parent', is implicit in any entity relation. Note
  /// that DevForce does its best to provide a 'forward' direction to all relations,
  /// effectively allowing any relations to be used in either direction. In practice
  /// this means that entities will frequently be loaded from only one end of an entity
  /// relation, and then that relation will be accessible from either direction, but
  /// you should take care that any logic you implement around entity relations assumes
  /// a strict one-to-many relationship.
  /// <para>
  /// While there are cases where you can instantiate an <c>EntityRelation</c>
  /// yourself, in general, they are created by the DevForce
  /// entity modeling tools. Once created, <c>EntityRelations</c> are accessed through the 
  /// dynamically generated entity classes that represent each side of the relation. If you
  /// are creating your own custom data entity model classes, then it is often the case that
  /// you will use <c>EntityRelations</c> in your implementation of the data entity classes.
  /// This is done by creating navigation properties to facilitate the traversal of related
  /// entities (see <see cref="NavigationEntityProperty"/> for more detail).
  /// </para>
  /// <para>
  ///  In some cases the data relationship in the underlying database is not 
  /// expressed by a foreign key relationship, but might instead
  /// be implied in the data structure of the database. In these cases it can be 
  /// complex to establish an <see cref="EntityRelation"/> between entities in the DevForce
  /// entity model and tables in the database. In such cases one solution is to create database 
  /// 'View' and query the view rather than the table itself. This approach effectively
  /// allows any arbitrary type of data relationship to be represented in a DevForce entity model.
  /// </para>
  /// <para>
  /// Each relationship is identified as referring to an underlying parent (or 'Role1') entity and a 
  /// <see cref="Multiplicity"/> of children (or 'Role2') entities.
  /// </para>
  /// </remarks>
  public class EntityRelation {
    /// <summary>
    /// Counter for generated relation names; read and incremented only under __lock, and it is
    /// never reset, so each generated name gets a new suffix for the life of the process.
    /// </summary>
    static int __relationCount;

    /// <summary>
    /// Constructs an EntityEntityRelation between two types.
    /// </summary>
    /// <remarks>
    /// Unless you are creating a custom data entity model, you should not directly create
    /// instances of <see cref="EntityRelation"/>; in most cases they are created by the DevForce
    /// model designer and by the <see cref="EntityExtensionProvider" /> at runtime.
    /// </remarks>
    /// <param name="role1Type">Type of the role1 entity. This entity will always be the 'one'
    /// entity of any one-to-many relationship, and it will be the 'parent' entity in a foreign-key
    /// reference to it's child entity. Note that this type <u>must</u> inherit from <see cref="DataEntity"/>
    /// for any entity relations involved in an EntityQuery. This type may be the same type as <paramref name="role2Type"/>.
    /// <para>This type is also known as 'Role1'.</para></param>
    /// <param name="role2Type">Type of the role2 entity. This entity will always be the 'many'
    /// entity of any one-to-many relationship, and it will be the 'child' entity in a foreign-key
    /// reference to it's parent entity. Note that this type <u>must</u> inherit from <see cref="DataEntity"/>
    /// for any entity relations involved in an EntityQuery. This type may be the same type as <paramref name="role1Type"/>.
    /// <para>This type is also known as 'Role2'.</para></param>
    /// <param name="role1Properties">Array of <see cref="DataEntityProperty"/> reflecting the 
    /// 'parent' properties for this relationship. Order matters - these properties will 
    /// be matched, in order, to the corresponding <paramref name="role2Properties"/>. 
    /// <para>
    /// Will be empty if this is a many-to-many relationship. In these cases there will
    /// be a combination of two one-to-many relations that effectively traverse a 'join'
    /// (or relationship) table, and use the properties on that table, that define the
    /// actual many-to-many relationship.
    /// </para></param>
    /// <param name="role2Properties">Array of <see cref="DataEntityProperty"/> reflecting 
    /// the 'child' properties for this relationship. Order matters - these properties will be 
    /// matched, in order, to the corresponding <paramref name="role1Properties"/>. 
    /// <para>
    /// Will be empty if this is a many-to-many relationship. In these cases there will
    /// be a combination of two one-to-many relations that effectively traverse a 'join'
    /// (or relationship) table, and use the properties on that table, that define the
    /// actual many-to-many relationship.
    /// </para></param>
    /// <param name="role1Multiplicity">Multiplicity of the role1 entities. This defines the 
    /// 'cardinality' or count of the 'one' side of this relationship. In nearly
    /// all cases it is 'One' - however, when working with typed DataSets 
    /// (see <see cref="TypedDataSetBroker" />), there is a 'ZeroOne' multiplicity that is also found
    /// - principally when naming forward relationships that are based on 
    /// database foreign key relationships.</param>
    /// <param name="role2Multiplicity">Multiplicity of the role2 entities. This defines the 
    /// 'cardinality' or count of the 'many' side of this relationship. In nearly
    /// all cases it is 'Many' - however, when working with typed DataSets (see <see cref="TypedDataSetBroker"/>) 
    /// there is a 'ZeroOne' multiplicity that is also found 
    /// - principally when naming forward relationships that are based on 
    /// database foreign key relationships.</param>    
    /// <param name="role1OnDeleteMode">Defines the behavior when an entity on the 'one' side of
    /// this relationship is deleted. If set to 'Cascade' then the 'many' side entities will 
    /// also be deleted.
    /// </param>
    /// <param name="role2OnDeleteMode">Defines the behavior when an entity on the 'one' side of
    /// this relationship is deleted AND the 'role1OnDeleteMode' is set to 
    /// DbModifierMode.ImplicitCascade AND there are no entities on the 'many' side of
    /// the relationship.
    /// </param>
    /// <param name="relationName">The name used to identify this EntityRelation. This name must
    /// be unique within the current DevForce Assembly.
    /// If this parameter is not specified
    /// the name of the relation will be the the names of the two linked entity
    /// types, combined, followed by a '_' and a sequence number to ensure uniqueness.
    /// </param>
    public EntityRelation(Type role1Type, Type role2Type,
      DataEntityProperty[] role1Properties,
      DataEntityProperty[] role2Properties,
      Multiplicity role1Multiplicity, Multiplicity role2Multiplicity,
      OnDeleteMode role1OnDeleteMode, OnDeleteMode role2OnDeleteMode, string relationName) {

      // Both roles must exist before BuildNameIfEmpty runs, since a generated name is built from
      // Role1 and Role2 entity type names.
      Role1 = new EntityRelationRole(this, QueryDirection.ToRole1, role1Type, role1Properties,
        role1Multiplicity, role1OnDeleteMode, EntityReferenceStrategy.Default);
      Role2 = new EntityRelationRole(this, QueryDirection.ToRole2, role2Type, role2Properties,
        role2Multiplicity, role2OnDeleteMode, EntityReferenceStrategy.Default);

      // OnDeleteMode is updated only after both roles exist, because a role's delete behaviour may
      // depend on the opposite role.
      Role1.UpdateOnDeleteMode();
      Role2.UpdateOnDeleteMode();

      // The namespace comes from role1Type only, so two relations with the same short name in
      // different parent namespaces get different RelationName values.
      Name = BuildNameIfEmpty(relationName);
      Namespace = role1Type.Namespace;
      RelationName = GetFullyQualifiedRelationName(Namespace, Name);
      // The uniqueness check runs before UpdateStatics, so a duplicate name throws before the
      // relation is registered in any static map.
      if (GetEntityRelation(RelationName, false) != null) {
        throw new ArgumentException("RelationNames must be universally unique");
      }

      // Registration happens last so the static maps never see a relation whose Name or
      // RelationName is still unset.
      UpdateStatics();

    }

    /// <summary>
    /// Constructs an EntityEntityRelation between two types.
    /// </summary>
    /// <remarks>
    /// This constructor is normally used as a convenience for 
    /// one-to-many relationships where the linking properties are not defined as direct 
    /// references between entities within this relationship.
    /// </remarks>
    /// <param name="role1Type">Type of the role1 entity. This entity will always be the 'one'
    /// entity of any one-to-many relationship, and it will be the 'referenced' entity in a 
    /// many-to-one relationship. The same type must be used for both sides of a one-to-one
    /// relationship. This type <u>must</u> inherit from 
    /// <see cref="DataEntity"/> for any entity relations involved in an EntityQuery. 
    /// <para>This type is also known as 'Role1'.</para></param>    
    /// <param name="role2Type">Type of the role2 entity. This entity will always be the 'many'
    /// entity of any one-to-many relationship, and it will be the 'referencing' entity in a 
    /// many-to-one relationship. The same type must be used for both sides of a one-to-one
    /// relationship. This type <u>must</u> inherit from 
    /// <see cref="DataEntity"/> for any entity relations involved in an EntityQuery. 
    /// <para>This type is also known as 'Role2'.</para></param>        
    /// <param name="role1Multiplicity">Multiplicity of the role1 entities. This defines the 
    /// 'cardinality' or count of the 'one' side of this relationship. In nearly
    /// all cases it is 'One' or a combinations of two such relationships is used to form
    /// a many-to-many relationship. In some cases, when working with typed DataSets 
    /// (see <see cref="TypedDataSetBroker" />), there is a 'ZeroOne' multiplicity that is also found.</param>    
    /// <param name="role2Multiplicity">Multiplicity of the role2 entities. This defines the 
    /// 'cardinality' or count of the 'many' side of this relationship. In nearly
    /// all cases it is 'Many' or a 'OneZero' when working with typed DataSets 
    /// (see <see cref="TypedDataSetBroker"/>).</param>    
    /// <param name="role1OnDeleteMode">Defines the behavior when an entity on the 'one' side of
    /// this relationship is deleted.
    /// If set to 'Cascade' then the 'many' side entities will 
    /// also be deleted.
    /// </param>
    /// <param name="role2OnDeleteMode">Defines the behavior when an entity on the 'one' side of
    /// this relationship is deleted AND the 'role1OnDeleteMode' is set to 
    /// DbModifierMode.ImplicitCascade AND there are no entities on the 'many' side of
    /// the relationship.
    /// </param>
    /// <param name="relationName">The name used to identify this EntityRelation. This name must
    /// be unique within the current DevForce Assembly.
    /// </param>
    public EntityRelation(Type role1Type, Type role2Type,
      Multiplicity role1Multiplicity, Multiplicity role2Multiplicity,
      OnDeleteMode role1OnDeleteMode, OnDeleteMode role2OnDeleteMode, string relationName) {

      // This overload gives no linking properties, so each role's Properties comes from the
      // EntityRelationRole overload without them; IsManyToMany reads Role1.Properties.Length.
      Role1 = new EntityRelationRole(this, QueryDirection.ToRole1, role1Type, 
        role1Multiplicity, role1OnDeleteMode, EntityReferenceStrategy.Default);
      Role2 = new EntityRelationRole(this, QueryDirection.ToRole2, role2Type, 
        role2Multiplicity, role2OnDeleteMode, EntityReferenceStrategy.Default);

      Role1.UpdateOnDeleteMode();
      Role2.UpdateOnDeleteMode();

      // The naming and uniqueness steps match the other constructor; keep the two in step.
      Name = BuildNameIfEmpty(relationName);
      Namespace = role1Type.Namespace;
      RelationName = GetFullyQualifiedRelationName(Namespace, Name);

      if (GetEntityRelation(RelationName, false) != null) {
        throw new ArgumentException("RelationNames must be universally unique");
      }

      UpdateStatics();

    }

    // called by each entity's StaticInit - Ensures that the metadata-derived EntityRelations within an Assembly get initialized.
    /// <summary>
    /// Initializes all of the <see cref="EntityRelation" /> derived from any
    /// metadata in the specified assembly. 
    /// </summary>
    /// <remarks>
    /// You should not ordinarily need to call this method directly, as 'entity relations'
    /// are normally initialized as the application itself is initialized.
    /// However this method is still public so it can be called directly in the rare cases
    /// where relation initialization is required before an application has initialized.
    /// 
    /// This method does not update your DevForce entity model in any way, but is simply used
    /// to expose the 'relational' structure of your DevForce entity assemblies. 
    /// </remarks>
    /// <param name="assembly">The assembly to get the entity relations from.
    /// </param>
    public static void InitializeEntityRelations(Assembly assembly) {
      // The assembly is recorded before the core runs, so a repeat or reentrant call for the same
      // assembly returns at once. RegisterNavigationProperty calls back into this method while
      // holding the same lock; Monitor locks are reentrant, so this does not deadlock.
      lock (__lock) {
        // see if we've already been here
        if (__entityAssemblies.Contains(assembly)) return;
        // add to list even if we are about to fail (i.e. not MetadataAssembly)
        __entityAssemblies.Add(assembly);
        // Runs inside the lock, so any relations created by the IEntityRelations constructors
        // register while this thread already holds __lock.
        InitializeEntityRelationsCore(assembly);
      }
    }

    /// <summary>
    /// Each IEntityRelations type is instantiated only for its constructor's side effect of
    /// creating EntityRelation instances. A failure in one type is traced and skipped, so the
    /// remaining types still load.
    /// </summary>
    static void InitializeEntityRelationsCore(Assembly assembly) {
      var types = Core.ReflectionFns.GetTypesImplementing(typeof(IEntityRelations), assembly);
      types.ForEach(t => {
        try {
          Activator.CreateInstance(t);
        } catch (Exception e) {
          Core.TraceFns.WriteLine("Unable to create IEntityRelations implementation type: " + t + "\nException:" + 
            e.Message);
        }
      });
    }


    /// <summary>
    /// Guards every static map below and __relationCount.
    /// </summary>
    private static object __lock = new Object();

    /// <summary>
    /// Not read or written by any code shown here.
    /// </summary>
    private static Dictionary<Type, Type[]> __selfAndSubclassTypeMap = new Dictionary<Type, Type[]>();
    // holds any NavPropertyInfos where the relation has not yet been defined.
    private static Dictionary<string, List<NavigationEntityProperty>> __unresolvedNavPropertiesMap = new Dictionary<string, List<NavigationEntityProperty>>();
    /// <summary>
    /// Maps an entity type to its relations. A relation is listed under every subtype of either
    /// role, so the same relation appears under many keys.
    /// </summary>
    private static Dictionary<Type, List<EntityRelation>> __relationMap = new Dictionary<Type, List<EntityRelation>>();
    /// <summary>
    /// Maps a linking property to its counterpart properties on the other role. A property used in
    /// several relations collects one entry per relation.
    /// </summary>
    private static Dictionary<DataEntityProperty, List<DataEntityProperty>> __propertyMap = new Dictionary<DataEntityProperty, List<DataEntityProperty>>();
    private static HashSet<Assembly> __entityAssemblies = new HashSet<Assembly>();
    static IEnumerable<EntityRelation> __emptyRelations = new List<EntityRelation>().AsReadOnly();
    static ReadOnlyCollection<DataEntityProperty> __emptyEntityProperties = new List<DataEntityProperty>().AsReadOnly();

    /// <summary>
    /// Returns the named <see cref="EntityRelation"/>. May
    /// return NULL if not found.
    /// </summary>
    /// <param name="relationName">
    /// Relation.RelationName value or a Relation.Name value
    /// that unambiguously identifies the desired relation
    /// from among all <seealso cref="EntityRelation" />s.
    /// </param>
    public static EntityRelation GetEntityRelation(string relationName) {
      
      // The fully qualified name is tried first, so a full-name match always wins over a
      // short-name match; a short name shared by relations in different namespaces returns
      // whichever comes first.
      var er = GetEntityRelations()
        .FirstOrDefault(r => r.RelationName == relationName);
      
      if (er != null) return er;
      
      return GetEntityRelations()
        .FirstOrDefault(r => r.Name == relationName);
    }

    /// <summary>
    /// Retrieves a named <see cref="EntityRelation"/>.   May
    /// return NULL if not found.
    /// </summary>
    /// <param name="relationName"> Relation.Name or Relation.GetFullyQualified(rel) </param>
    /// <param name="useShortName"> 
    ///  true, if Relation.Name is specified.  false, if fully qualified relationName is specified
    ///  </param>
    public static EntityRelation GetEntityRelation(string relationName, bool useShortName) {
      // Called by the constructors with false, so uniqueness is enforced on the fully qualified
      // name only.
      if (!useShortName) {
        return GetEntityRelations().FirstOrDefault(er => er.RelationName == relationName);
      } else {
        return GetEntityRelations().FirstOrDefault(er => er.Name == relationName);
      }
    }

    /// <summary>
    /// Looks up the <see cref="EntityRelation"/>
    /// instance that is accessible through the given <c>EntityType</c> and named
    /// property.
    /// </summary>
    /// <remarks>
    /// This method searches among all relations for the instance
    /// that associates the entityType and relationship property.
    /// </remarks>
    /// <param name="entityType">An entity class</param>
    /// <param name="relationPropertyName">
    /// Name of the property on the entity type which is involved in
    /// a relation. 
    /// </param>
    public static EntityRelation GetEntityRelation(Type entityType, string relationPropertyName) {
      // First throws InvalidOperationException when no relation matches, unlike
      // GetEntityRelationLink, which returns null. The Role2 and Role1 names are tested in one
      // predicate, so the first relation matching either one is returned.
      var r = GetEntityRelations(entityType).First(r2 =>
        r2.Role2.RelationPropertyName.Equals(relationPropertyName) ||
        r2.Role1.RelationPropertyName.Equals(relationPropertyName));
      return r;
    }

    /// <summary>
    /// An enumerable list of all <see cref="EntityRelation"/>s in this
    /// DevForce Assembly.
    /// </summary>
    public static IEnumerable<EntityRelation> GetEntityRelations() {
      lock (__lock) {
        // Distinct is needed because one relation is stored under several types; ToList hands back
        // a snapshot taken inside the lock.
        return __relationMap.Values.SelectMany(x => x).Distinct().ToList();
      }
    }

    /// <summary>
    /// Returns an enumerable list of the <see cref="EntityRelation" />s that 
    /// are configured for the specified entity Type
    /// </summary>
    public static IEnumerable<EntityRelation> GetEntityRelations(Type type) {
      List<EntityRelation> relations = null;
      lock (__lock) {
        if (__relationMap.TryGetValue(type, out relations)) {
          // Returns a snapshot taken inside the lock, so enumerating it is safe while another
          // thread registers a relation.
          return relations.ToList();
        } else {
          return __emptyRelations;
        }
      }
    }

    /// <summary>
    /// Returns an enumerable list of the <see cref="EntityRelation" />s that 
    /// are configured for all of the specified entity Types
    /// </summary>
    public static IEnumerable<EntityRelation> GetEntityRelations(IEnumerable<Type> types) {
      // Distinct relies on EntityRelation.Equals, which compares RelationName.
      return types.SelectMany(t => GetEntityRelations(t)).Distinct();
    }

    /// <summary>
    /// Returns the <see cref="EntityRelationLink" /> for the
    /// named property of the specified entity Type. 
    /// If no matching <see cref="EntityRelationLink" /> is found then null is returned.
    /// </summary>
    public static EntityRelationLink GetEntityRelationLink(Type entityType, string relationPropertyName) {

      // The Role2 property name is checked over all relations before any Role1 name. For example,
      // if a property name matches Role2 of one relation and Role1 of another, the ToRole2Link is
      // the one returned.
      var relations = GetEntityRelations(entityType);
      var link = relations.FirstOrDefault(r => r.Role2.RelationPropertyName.Equals(relationPropertyName));
      if (link != null) return link.ToRole2Link;

      link = relations.FirstOrDefault(r => r.Role1.RelationPropertyName.Equals(relationPropertyName));
      if (link != null) return link.ToRole1Link;

      return null;

    }

    /// <summary>
    /// Returns a list of the <see cref="EntityAssembly" />s for
    /// the current application.
    /// </summary>
    public static List<Assembly> EntityAssemblies {
      get { lock (__lock) { return __entityAssemblies.ToList(); } }
    }

    /// <summary>
    /// Returns an Enumerable collection of <see cref="DataEntityProperty" /> objects
    /// that are related to the specified <paramref name="entityProperty"/>.
    /// The returned properties reflect the 'opposite' properties of the relation.
    /// If no properties are related to the one passed in an empty list is 
    /// returned.
    /// </summary>
    public static ReadOnlyCollection<DataEntityProperty> GetRelatedProperties(DataEntityProperty entityProperty) {
      // Only the lookup runs in the lock; the list is wrapped afterwards, so the returned view
      // still reflects later MapAppend calls.
      List<DataEntityProperty> relatedProperties = null;
      lock (__lock) {
        __propertyMap.TryGetValue(entityProperty, out relatedProperties);
      }
      if (relatedProperties != null) return relatedProperties.AsReadOnly();
      return __emptyEntityProperties;
    }

    internal static string GetFullyQualifiedRelationName(Type t, string name) {
      return GetFullyQualifiedRelationName(t.Namespace, name);
    }

    /// <summary>
    /// Example: namespace "Sales" and name "CustomerOrders" give "Sales.CustomerOrders". A null
    /// namespace formats as empty, giving ".CustomerOrders".
    /// </summary>
    internal static string GetFullyQualifiedRelationName(string ns, string name) {
      return String.Format("{0}.{1}", ns, name);
    }

    /// <summary>
    ///  Returns the name of the derived entity's property that links to this
    ///  EntityRelation based on the relation's name as recorded in the <see cref="RelationPropertyAttribute" />
    /// </summary>
    /// <param name="type"> Type of the derived entity  </param>
    /// <param name="queryDirection"> Desired direction of the relation from the perspective of the derived type.   </param>
    internal string GetRelationPropertyName(Type type, QueryDirection queryDirection) {
      // Non-public properties are searched too, so an attributed private property can supply the
      // name.
      var props = type.GetProperties(BindingFlags.NonPublic 
        | BindingFlags.Public | BindingFlags.Instance);

      foreach (var prop in props) {
        var relProps = Core.ReflectionFns.GetAttribute<RelationPropertyAttribute>(prop);
        if (relProps != null
          && relProps.RelationName == Name
          && relProps.QueryDirection == queryDirection) {
          return prop.Name;
        }
      }
      // Returns empty rather than null when no property carries a matching attribute.
      return string.Empty;
    }

    private string BuildNameIfEmpty(string name) {
      if (!string.IsNullOrEmpty(name)) return name;
      lock (__lock) {
        // Example: types Customer and Order with the counter at 3 give "CustomerOrder_3". Dots are
        // replaced so the result has no dot to be read as a namespace separator in the fully
        // qualified name.
        name = Role1.EntityType.Name + Role2.EntityType.Name + "_" + __relationCount.ToString();
        __relationCount++;
        name = name.Replace('.', '_');
      }
      return name;
    }

    /// <summary>
    /// Returns the 'One' side or 'Parent' side of the relationship.
    /// </summary>
    /// <see cref="EntityRelationRole" />
    public EntityRelationRole Role1 { get; private set; }

    /// <summary>
    /// Returns the 'Many' side or 'Child' side of the relationship.
    /// </summary>
    /// <see cref="EntityRelationRole" />
    public EntityRelationRole Role2 { get; private set; }

    /// <summary>
    /// Returns the two roles associated with this relation as an array.
    /// </summary>
    public EntityRelationRole[] Roles {
      get {
        return new EntityRelationRole[] { Role1, Role2 };
      }
    }

    /// <summary>
    /// Returns the two RelationLinks ('directional' relation information) 
    /// associated with this relationship
    /// </summary>
    public EntityRelationLink[] Links {
      get {
        return new EntityRelationLink[] { Role1.Link, Role2.Link };
      }
    }    

    /// <summary>
    /// The unique relation name. 
    /// </summary>
    [DataMember]
    public string RelationName { get; private set; }

    /// <summary>
    /// Returns the simple name associated with the entity relation.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Returns the namespace associated with the entity relation.
    /// </summary>
    public string Namespace { get; private set; }

    /// <summary>
    /// Indicates whether this relation is a many-to-many relation
    /// </summary>
    public bool IsManyToMany {
      // Only Role1 is checked; the constructors do not check that Role2.Properties has the same
      // length.
      get { return Role1.Properties.Length == 0; }
    }

    /// <summary>
    /// Returns a <see cref="EntityRelationLink" /> corresponding 
    /// to a query performed from Role2 to Role1.
    /// Same as Role1.Link
    /// </summary>
    public EntityRelationLink ToRole1Link {
      get {
        return Role1.Link;
      }
    }

    /// <summary>
    ///  Returns a <see cref="EntityRelationLink" /> corresponding
    ///  to a query performed from Role1 to Role2.
    ///  Same as Role2.Link
    /// </summary>
    public EntityRelationLink ToRole2Link {
      get {
        return Role2.Link;
      }
    }

    /// <summary>
    ///  Returns the <see cref="EntityRelationRole" /> corresponding to the desired <see cref="QueryDirection" />.
    /// </summary>
    public EntityRelationRole GetRole(QueryDirection direction) {
      // Any direction other than ToRole2 maps to Role1.
      if (direction == FensaFen.EntityModel.QueryDirection.ToRole2)
        return Role2;
      else
        return Role1;
    }

    /// <summary>
    /// Checks for equality when compared to another object.
    /// </summary>
    /// <param name="obj">Object to check against this object for equality.</param>
    /// <returns>Returns 'true' if the the object passed in is equal to 
    /// this object.</returns>
    public override bool Equals(Object obj) {
      var other = obj as EntityRelation;
      if (other == null) return false;
      // Identity is the fully qualified name alone, which is also what the map deduplication and
      // link equality rely on.
      return (RelationName.Equals(other.RelationName));
    }

    /// <summary>
    /// Returns a HashCode for this entity.  
    /// </summary>
    public override int GetHashCode() {
      int hashcode = RelationName.GetHashCode();
      return hashcode;
    }

    /// <summary>
    /// Returns a readable string representation of this instance.
    /// </summary>
    public override string ToString() {
      var sb = new StringBuilder();
      sb.Append("EntityRelation: ");
      sb.Append(Role1.EntityType.Name);
      sb.Append("(");
      for (int i = 0; i < Role1.Properties.Length; i++) {
        if (i > 0) sb.Append(",");
        sb.Append(Role1.Properties[i].Name);
      }
      sb.Append(")");
      sb.Append("=");
      sb.Append(Role2.EntityType.Name);
      sb.Append("(");
      for (int i = 0; i < Role2.Properties.Length; i++) {
        if (i > 0) sb.Append(",");
        sb.Append(Role2.Properties[i].Name);
      }
      sb.Append(")");
      return sb.ToString();
    }

    /// <summary>
    /// A navigation property can be registered before its relation exists. It waits in the map,
    /// keyed by RelationName, until UpdateStatics on that relation resolves it. Loading the
    /// assembly's relations here, or a relation that already exists, may resolve it at once.
    /// </summary>
    internal static void RegisterNavigationProperty(NavigationEntityProperty navProperty) {
      List<NavigationEntityProperty> navPropertyList;
      lock (__lock) {
        if (!__unresolvedNavPropertiesMap.TryGetValue(navProperty.RelationName, out navPropertyList)) {
          navPropertyList = new List<NavigationEntityProperty>();
          __unresolvedNavPropertiesMap[navProperty.RelationName] = navPropertyList;
        }
        navPropertyList.Add(navProperty);
        InitializeEntityRelations(navProperty.EntityType.Assembly);
        var existingRelation = GetEntityRelation(navProperty.RelationName, false);
        if (existingRelation != null) existingRelation.UpdateUnresolvedNavigationProperties();
      }
    }

    void UpdateUnresolvedNavigationProperties() {
      List<NavigationEntityProperty> navPropertyList;
      lock (__lock) {
        // Only the lookup is inside this lock, but the only caller, UpdateStatics, already holds
        // __lock, so the loop below also runs under it.
        if (!__unresolvedNavPropertiesMap.TryGetValue(RelationName, out navPropertyList)) return;
      }
      // The Remove is repeated for each element; it is keyed on this relation, so the net effect
      // is one removal. The list is captured beforehand, so removing its map entry does not
      // disturb this loop.
      navPropertyList.ForEach(np => {
        np.UpdateToNavigationProperty(this);
        // still in lock at this point
        __unresolvedNavPropertiesMap.Remove(this.RelationName);
      });
    }

    /// <summary>
    /// Initializes the relations of the type's assembly if that assembly is not yet known, so its
    /// metadata relations are created before it is recorded.
    /// </summary>
    void UpdateRelationMap(Type entityType) {
      List<EntityRelation> relations;
      lock (__lock) {
        if (!__entityAssemblies.Contains(entityType.Assembly)) {
          InitializeEntityRelations(entityType.Assembly);
        }
        if (!__relationMap.TryGetValue(entityType, out relations)) {
          relations = new List<EntityRelation>();
          __relationMap[entityType] = relations;
        } else {
          // Containment uses Equals on RelationName, so one relation is added at most once per
          // type.
          if (relations.Contains(this)) return;
        }
        relations.Add(this);
      }
    }

    void UpdateStatics() {
      lock (__lock) {
        // The order matters: the relation and property maps are filled before pending navigation
        // properties are resolved against this relation.
        UpdateSubtypes();
        UpdatePropertyMap();
        UpdateUnresolvedNavigationProperties();
      }
    }

    void UpdateSubtypes() {
      // EntitySubtypes is expected to include each role's own type, since this is the only place
      // the relation is added to __relationMap.
      this.Role1.EntitySubtypes.ForEach(t => { UpdateRelationMap(t); });
      this.Role2.EntitySubtypes.ForEach(t => { UpdateRelationMap(t); });
    }


    void UpdatePropertyMap() {
      lock (__lock) {
        // Role1 and Role2 properties are paired by position, so Role2 must have at least as many
        // properties as Role1 or indexing throws. Each pair is recorded both ways.
        for (int i = 0; i < this.Role1.Properties.Length; i++) {
          MapAppend(this.Role1.Properties[i], this.Role2.Properties[i]);
          MapAppend(this.Role2.Properties[i], this.Role1.Properties[i]);
        }
      }
    }

    /// <summary>
    /// Caller must hold __lock. Duplicates are not filtered, so the same pair can be appended more
    /// than once.
    /// </summary>
    static void MapAppend(DataEntityProperty key, DataEntityProperty value) {
      List<DataEntityProperty> relatedProperties;
      if (!__propertyMap.TryGetValue(key, out relatedProperties)) {
        relatedProperties = new List<DataEntityProperty>();
        __propertyMap[key] = relatedProperties;
      }
      relatedProperties.Add(value);
    }

    static IList<Type> LocateTypesByBaseClassName(Assembly assembly, string baseClassName) {
      // Matches on a name suffix, so "Entity" also matches "BaseEntity" and "MyEntity".
      return assembly.GetExportedTypes().Where(t => t.Name.EndsWith(baseClassName)).ToList();
    }
  }
}
