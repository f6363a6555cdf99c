using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FensaFen.Persistence {
  /// <summary> <c>PrimaryKeyList</c> is a type safe collection containing <see cref="PrimaryKey" /> instances, useful when accessing the database to retrieve
  /// a set of <c>Entity</c> instances using a know list of primary keys.</summary>
  /// <seealso cref="PrimaryKey" />
  /// <seealso cref="PrimaryKey.CompareTo(Object)" />
  /// <seealso cref="PersistenceManager.Fetch{T}(PrimaryKeyList,MergeStrategy)" />
  [Serializable]
  public class PrimaryKeyList : Collection<PrimaryKey> {
    private Type mEntityType;

    /// <summary>The type (<c>Entity</c> subclass) checked by <see cref="PrimaryKeyList.InsertItem" /> during <see cref="PrimaryKeyList.Add" /> operations.</summary>
    public Type EntityType {
      get { return mEntityType; }
    }

    /// <summary>Construct an empty typed PrimaryKeyList.</summary>
    /// <param name="pEntityType">The type must by <see cref="Entity" />-derived type.
    /// A <paramref name="pEntityType" /> value of <see cref="Entity" /> is valid, but useless. </param>
    public PrimaryKeyList(Type pEntityType) {
      // Abstract types are rejected here. Keys of a subtype of EntityType are still accepted later
      // by InsertItem.
      if(pEntityType.IsAbstract)
        throw new ArgumentException("PrimaryKeyList's do not support abstract entity types");

      mEntityType = pEntityType;
    }

    /// <summary>Construct an instance of <see cref="PrimaryKeyList" /> from an array of <see cref="PrimaryKey" />.</summary>
    /// <remarks>At least one <see cref="PrimaryKey" />
    /// instance must be provided in the <paramref name="pPrimaryKeys" /> parameter.</remarks>
    /// <param name="pPrimaryKeys">Array of <see cref="PrimaryKey" /> values.</param>
    public PrimaryKeyList(PrimaryKey[] pPrimaryKeys) {
      // An empty array would leave no key to take the entity type from, so it is refused.
      if(pPrimaryKeys.Length == 0)
        throw new ArgumentException("A PrimaryKeyList must contain at least one item or have an EntityType");

      // The list's type comes from the first key, so every later key must be that type or a
      // subtype of it.
      mEntityType = pPrimaryKeys[0].EntityType;

      if(mEntityType.IsAbstract)
        throw new ArgumentException("PrimaryKeyList's do not support abstract entity types");

      foreach(PrimaryKey lPrimaryKey in pPrimaryKeys) {
        this.Add(lPrimaryKey);
      }
    }

    /// <summary>Construct an instance of <see cref="PrimaryKeyList" /> from an enumerable list of <see cref="Entity" /> instances.</summary>
    /// <remarks>Returns <c>null</c> if the enumerable list of <see cref="Entity" /> instances is empty.</remarks>
    /// <param name="pEntities">Enumerable list of <see cref="Entity" />.</param>
    /// <returns>Instance of <see cref="PrimaryKeyList" />.</returns>
    public static PrimaryKeyList FromEntities<T>(IEnumerable<T> pEntities) where T : Entity {
      // Unlike the untyped overload, an empty sequence still yields an empty list typed as T.
      PrimaryKeyList result = new PrimaryKeyList(typeof(T));
      foreach(T entity in pEntities)
        result.Add(entity.PrimaryKey);
      return result;
    }
    internal static PrimaryKeyList FromEntities(System.Collections.IEnumerable pEntities) {
      // This returns null for an empty sequence. Otherwise the list is typed from the first
      // entity's runtime type, so a later entity of a sibling type makes Add throw.
      PrimaryKeyList result = null;
      foreach(Entity entity in pEntities) {
        if(result == null) result = new PrimaryKeyList(entity.GetType());
        result.Add(entity.PrimaryKey);
      }
      return result;
    }
    /// <summary>Construct an instance of <see cref="PrimaryKeyList" /> from a single <see cref="Entity" /> instances.</summary>
    /// <param name="pEntity">A single <see cref="Entity" />.</param>
    /// <returns>Instance of <see cref="PrimaryKeyList" />.</returns>
    public static PrimaryKeyList FromEntity(Entity pEntity) {
      // The collection initializer calls Add, so the key still passes the InsertItem type check.
      return new PrimaryKeyList(pEntity.GetType()) { pEntity.PrimaryKey };
    }

    /// <summary>Returns an array containing all of the <see cref="PrimaryKey" /> values in this instance.</summary>
    /// <returns>Array of <see cref="PrimaryKey" /> values.</returns>
    public PrimaryKey[] ToArray() {
      PrimaryKey[] array = new PrimaryKey[this.Count];
      this.CopyTo(array, 0);
      return array;
    }

    /// <summary>Checks that the new <see cref="PrimaryKey" /> is of the appropriate type before inserting it.</summary>
    /// <remarks>Raises an exception if the Entity type for the new <see cref="PrimaryKey" /> doesn't match the type of the
    /// <see cref="EntityType" /> for this instance.
    /// <example>This example shows how an exception is raised when attempting to add the wrong type of <see cref="PrimaryKey" />
    /// into a <see cref="PrimaryKeyList" /> instance.
    /// <code lang="cs">
    /// [C#]
    /// Employee employee = new Employee();
    /// Supervisor supervisor = new Supervisor();
    /// PrimaryKeyList primaryKeyList = new PrimaryKeyList(typeof(Employee));
    /// try {
    ///   primaryKeyList.Add(supervisor.PrimaryKey);
    /// }
    /// catch(Exception e) {
    ///   // Caught the exception where supervisor.PrimaryKey isn't added to the primaryKeyList collection.
    ///   // System.ArgumentException - Invalid EntityType for this PrimaryKeyList
    /// }
    /// </code>
    /// </example>
    /// </remarks>
    /// <param name="pIndex">Position to insert the new <see cref="PrimaryKey" />.</param>
    /// <param name="pPrimaryKey"><see cref="PrimaryKey" /> instance to insert in this instance.</param>
    protected override void InsertItem(int pIndex, PrimaryKey pPrimaryKey) {
      // Add, Insert and collection initializers all route through here. Replacing an item by index
      // goes through SetItem instead and is not checked here.
      if(!this.EntityType.IsAssignableFrom(pPrimaryKey.EntityType))
        throw new ArgumentException("Invalid EntityType for this PrimaryKeyList");

      base.InsertItem(pIndex, pPrimaryKey);
    }

  }
}
