/*
 * Data blocks hold the pieces of a query result, and each block's Resolve turns its payload into
 * the value returned to the caller, using the EntityQueryResult it is given. Entity blocks pass
 * themselves to the helper's UpdateDataSet, primitive blocks return their stored values, and tuple
 * blocks resolve their children in order into object arrays. PassthruDataBlock carries a value of
 * any shape. Its nested UdtProcessor walks that value recursively, merges any entities it finds
 * through the helper's EntityMerger, and writes the merged instances back into arrays, lists,
 * sets, anonymous objects and ordinary properties. Type information reaches the serialized form
 * only through ITypeWrapper properties, and entity and element collections are normalized into
 * List<T>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using System.Collections;
using FensaFen.Linq;
using System.Runtime.Serialization;
using System.Transactions;
using System.Reflection;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Carries a value of any shape. Only Value and RequiresListConversion are data members, so
  /// ItemType is not serialized, and Resolve reads the element type back from the list's runtime
  /// type.
  /// </summary>
  [DataContract]
  internal class PassthruDataBlock : BaseDataBlock {

    public PassthruDataBlock(object value) {
      this.Value = value;
      if (value != null) { this.ItemType = value.GetType(); }
    }

    /// <summary>
    /// An existing List&lt;T&gt; is kept as the same reference. Any other sequence is copied into a
    /// new List&lt;itemType&gt; and flagged so Resolve converts it again. For example, an int[] of
    /// three values with itemType int becomes a List&lt;int&gt; of the same three values, with
    /// RequiresListConversion true.
    /// </summary>
    public PassthruDataBlock(IEnumerable items, Type itemType) {
      this.ItemType = itemType;

      // short circuit if all are categorically correct
      Type lType = items.GetType();
      if (lType.IsGenericType && lType.GetGenericTypeDefinition() == typeof(List<>)) {
        this.Value = items;
        this.RequiresListConversion = false;
      } else {
        // ConstructGenericInstance builds a List<itemType>, cast to the non-generic IList so
        // elements can be added as plain objects. Each element must therefore be assignable to
        // itemType.
        var l = (IList)TypeFns.ConstructGenericInstance(typeof(List<>), itemType);
        items.Cast<Object>().ForEach(v => l.Add(v));
        this.Value = l;
        this.RequiresListConversion = true;
      }
      
    }

    [DataMember]
    public Object Value { get; set; }
    public Type ItemType { get; set; }

    [DataMember]
    internal Boolean RequiresListConversion {get; set; }

    /// <summary>
    /// The conversion happens first so the walk below sees the list built by MakeResultList, not
    /// the intermediate List&lt;T&gt;. The processed value then replaces Value and is returned.
    /// </summary>
    public override Object Resolve(EntityQueryResult helper) {
      if (this.RequiresListConversion)  {
        var type = TypeFns.GetGenericArgument(this.Value.GetType());
        this.Value = DataBlockFns.MakeResultList(type, this.Value as IEnumerable, true);
      }
      
      // A null Value, possible from the single-object constructor, is returned without creating a
      // UdtProcessor.
      if (this.Value == null)
        return this.Value;

      var pr = new UdtProcessor(helper);
      this.Value = pr.ProcessUdt(this.Value, this.Value.GetType());
  
      return this.Value;
    }

    /// <summary>
    /// Walks an object graph recursively, replacing entities with the instances merged into the
    /// helper's EntityManager. It keeps no per-call state beyond the two references copied from the
    /// helper. Navigation property lists are cached in a static map shared by all instances.
    /// </summary>
    internal class UdtProcessor {

      public UdtProcessor(EntityQueryResult helper) {
        this.EntityManager = helper.EntityManager;
        this.EntityMerger = helper.EntityMerger;
      }

      public EntityManager EntityManager { get; private set; }
      public EntityMerger EntityMerger { get; private set; }

      /// <summary>
      /// When TypeFns.GetElementType finds an element type, item is handled as a collection of that
      /// type; otherwise item itself is the unit. The checks run in order: entity, predefined type,
      /// anonymous type, IComplexObject. Only a type matching none of these has its readable
      /// instance properties processed one by one. The return value may be a different object than
      /// item, and callers compare references to decide whether to write it back.
      /// </summary>
      public Object ProcessUdt(Object item, Type type) {

        if (item == null) return item;
        
        IEnumerable items = null;
        
        var itemType = TypeFns.GetElementType(type);
        var queryIsScalar = itemType != null;
        if (queryIsScalar) {
          items = item as IEnumerable;
        } else {
          itemType = type;
        }

        if (this.EntityManager.IsEntityType(itemType)) {
          return queryIsScalar ? this.ProcessEntities(items, itemType) : 
                                 this.ProcessEntity(item);
        } else if (TypeFns.IsPredefinedType(itemType, true)) {
          // Predefined types are returned untouched, as are IComplexObject values below, with no
          // recursion into their members.
          return item;
        } else if (itemType.IsAnonymousType(true)) {
          return queryIsScalar ? ProcessTuples(items, itemType) : 
                                 ProcessTuple(item, itemType);
        } else if (typeof(IComplexObject).IsAssignableFrom(itemType)) {
          return item;
        }

        // non-trivial type requiring processing

        var properties = itemType.GetProperties()
          .Where(p => p.GetGetMethod(true) != null && !p.GetGetMethod().IsStatic)
          .Select(p => new FastPropertyInfo(p))
          .ToList();

        // For a collection, each element's properties are processed in place and the original
        // collection is returned. For a single object, the object itself is returned after its
        // properties are updated.
        return queryIsScalar ? ProcessPropertiesForUdts(items, properties) : 
                               ProcessPropertiesForUdt(item, properties);
      }

      private Object ProcessPropertiesForUdts(IEnumerable items, IEnumerable<FastPropertyInfo> properties) {

        items.Cast<Object>().ForEach(it => {
          ProcessPropertiesForUdt(it, properties);
        });

        return items;
      }

      private Object ProcessPropertiesForUdt(Object item, IEnumerable<FastPropertyInfo> properties) {

        properties.ForEach(prop => {
          ProcessUdtProperty(item, prop);
        });

        return item;
      }

      /// <summary>
      /// Recurses into the property's value using the declared property type, not the runtime type.
      /// It assigns only when ProcessUdt hands back a different reference, so properties whose
      /// value did not change are never written.
      /// </summary>
      private void ProcessUdtProperty(Object item, FastPropertyInfo property) {
        var pType = property.PropertyType;
        var v = property.GetValue(item);
        var nv = ProcessUdt(v, pType);
        if (nv != v) {
          property.SetValue(item, nv);
        }
      }
      /// <summary>
      /// Replaces each entity in the collection with its merged counterpart. Arrays and
      /// IList&lt;T&gt; are overwritten by index, and the same collection is returned. An
      /// ISet&lt;T&gt; is rebuilt into a new instance of the same type. Any other collection type,
      /// or a set type without an Add method, is returned unchanged.
      /// </summary>
      private Object ProcessEntities(IEnumerable items, Type itemType) {
        
        if (items == null) return null;
        var itemsType = items.GetType();

        if (itemsType.IsArray) {
          // Arrays are a special case because they are fixed size and order is irrelevant.
          var ix = 0;
          var a = (Array)items;
          // The items are copied to a list first so the loop reads a snapshot while the array
          // slots are assigned. For example, a three-element array gets ProcessEntity results
          // written to indexes 0, 1 and 2.
          foreach (Object item in items.Cast<Object>().ToList()) {
            var e = this.ProcessEntity(item);
            a.SetValue(e, ix++);
          }
          return items;
        } else  if (itemsType.IsGenericType) {
          var iListType = typeof(IList<>).MakeGenericType(new Type[] { itemType });
          if (iListType.IsAssignableFrom(itemsType)) {
            var ix = 0;
            var l = (IList)items;
            foreach (Object item in items.Cast<Object>().ToList()) {
              var e = this.ProcessEntity(item);
              l[ix++] = e;
            }
            return items;
          }
          // For a set, a fresh instance is created through Activator.CreateInstance, which needs a
          // public parameterless constructor on itemsType. Every merged entity is then added
          // through the reflected Add method.
          var iSetType = typeof(ISet<>).MakeGenericType(new Type[] { itemType });
          if (iSetType.IsAssignableFrom(itemsType)) {
            var addMethod =  itemsType.GetMethod("Add");
            if (addMethod == null) return items;
            var list = Activator.CreateInstance(itemsType);
            foreach (Object item in items.Cast<Object>().ToList()) {
              var e = this.ProcessEntity(item);
              addMethod.Invoke(list, new object[] { e });
            }
            return list;
          }
        }

        return items;
      }

      /// <summary>
      /// An object whose aspect's InternalEntityManager is this processor's EntityManager is
      /// returned as it is. Other objects are wrapped and merged with no navigation context. When
      /// the merged object does not implement IEntity, its navigation properties are walked as
      /// well. The result is the merged entity, which may differ from item.
      /// </summary>
      private Object ProcessEntity(Object item) {

        // if we deal with an entity, then we merge it ...
        var wrapper = EntityAspect.GetEntityAspectOrNull(item);
        if (wrapper != null && wrapper.InternalEntityManager == this.EntityManager) {
          return item;
        }
        
        wrapper = EntityAspect.Wrap(item);
        wrapper = this.EntityMerger.MergeEntity(wrapper, (NavigationContext)null);
        if (!(wrapper.Entity is IEntity)) {
          this.ProcessRelatedUdts(wrapper);
        }
        return wrapper.Entity;
      }

      private void ProcessRelatedUdts(EntityAspect wrapper) {

        var navProps = GetNavProperties(wrapper);
        foreach (var np in navProps) {

          this.ProcessUdtProperty(wrapper.Entity, np);

        }
        
      }

      /// <summary>
      /// Returns the properties of the entity's CLR type whose type, or element type, is an entity
      /// type. It leaves out data properties, the EntityAspect property and properties without an
      /// instance getter. On a type marked DataContract, only properties marked DataMember count.
      /// The list is built once per type and then cached.
      /// </summary>
      private IEnumerable<FastPropertyInfo> GetNavProperties(EntityAspect wrapper) {
        var type = wrapper.Entity.GetType();
        bool hasDataContract = (type.GetAttribute<DataContractAttribute>() != null);
        // The lock guards the static map shared across processors, so lookup and insertion happen
        // as one step and two threads cannot both add the same type, which would make
        // Dictionary.Add throw on the duplicate key.
        lock (__navPropertyMap) {
          List<FastPropertyInfo> props;
          if (!__navPropertyMap.TryGetValue(type, out props)) {
            // Data property names come from the wrapper's EntityGroup on the first call for a
            // type; later calls for that type reuse the cached list.
            var dpNames = wrapper.EntityGroup.DataProperties.Select(dp => dp.Name).ToList();
            dpNames.Add("EntityAspect");
            var query = type.GetProperties().
              Where(p => {
                if (dpNames.Contains(p.Name)) return false;
                if (p.GetGetMethod(true) == null || p.GetGetMethod(true).IsStatic) return false;
                var pType = TypeFns.GetElementType(p.PropertyType);
                if (pType == null) pType = p.PropertyType;
                if (!EntityMetadata.IsEntityType(pType)) return false;
                if (hasDataContract && p.GetAttribute<DataMemberAttribute>() == null) return false;
                return true;
              });
            props = query.Select(p => new FastPropertyInfo(p)).ToList();
            __navPropertyMap.Add(type, props);
          }
          return props;
        }
      }
      /// <summary>
      /// Each anonymous item is deconstructed into an object array, and each array is processed
      /// element by element. ConstructMany then builds items of itemType from the processed arrays.
      /// </summary>
      private Object ProcessTuples(IEnumerable items, Type itemType) {
        var vectors = AnonymousFns.DeconstructMany(items, false, itemType);
        var newVectors = vectors.Select(v => this.ProcessTuple(v));
        if (vectors.SequenceEqual(newVectors)) return items;
        IEnumerable<Object> newItems = AnonymousFns.ConstructMany(itemType, newVectors);
        return newItems;
      }

      /// <summary>
      /// Deconstructs one anonymous object and processes its members. It returns the original
      /// object when every member compares equal to its processed value; otherwise it constructs a
      /// new object of itemType from the processed values.
      /// </summary>
      private Object ProcessTuple(Object item, Type itemType) {
        var v = AnonymousFns.Deconstruct(item, false);
        var nv = ProcessTuple(v);
        if (v.SequenceEqual(nv)) return item;
        var newItem = AnonymousFns.Construct(itemType, nv);
        return newItem;
      }

      /// <summary>
      /// Each member is processed by its runtime type. A null member gets a null type, which
      /// ProcessUdt never reads because it returns null items first.
      /// </summary>
      private Object[] ProcessTuple(Object[] vector) {
        return vector.Select(o => this.ProcessUdt(o, o != null ? o.GetType() : null)).ToArray();
      }

      
      private Boolean IsGenericEnumerableType(Type type) {
        return type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type);
      }

      /// <summary>
      /// Shared by every UdtProcessor instance and every thread. Entries are never removed, so the
      /// map holds one list per entity CLR type seen.
      /// </summary>
      static Dictionary<Type, List<FastPropertyInfo>> __navPropertyMap = new Dictionary<Type, List<FastPropertyInfo>>();

    }
    
  }

  /// <summary>
  /// Holds a single entity and the navigation context whose property paths select the related
  /// entities that accompany it.
  /// </summary>
  [DataContract]
  internal class EntityDataBlock : BaseDataBlock, IEntityDataBlock {

    public EntityDataBlock(IEntity entity, NavigationContext context) {
      this.Entity = entity;
      this.Context = context;
    }
    
    [DataMember]
    public IEntity Entity { get; set; }
    [DataMember]
    public NavigationContext Context { get; set; }

    /// <summary>
    /// Resolution is left to the helper's UpdateDataSet, which receives this block and its context.
    /// </summary>
    public override Object Resolve(EntityQueryResult helper) {
      
      var result = helper.UpdateDataSet(this, this.Context);
      return result;

    }

    /// <summary>
    /// Yields the entity itself first, then its related entities, but only when a context with at
    /// least one property path is present. Evaluation is deferred until the caller enumerates.
    /// </summary>
    IEnumerable<Object> IEntityDataBlock.GetEntities() {
      yield return this.Entity;
      if (this.Context != null && this.Context.PropertyPaths.Any()) {
        var relatedEntities = RelatedEntityFns.GetRelatedEntities(this.Entity, this.Context);
        foreach (var entity in relatedEntities) {
          yield return entity;
        }
      }
    }

  }

  /// <summary>
  /// Holds a sequence of entities of one declared type, plus flags describing that sequence. The
  /// entities are stored as a List&lt;T&gt;, and EntityType travels through EntityTypeWrapper
  /// because the Type property is not a data member.
  /// </summary>
  [DataContract]
  internal class EntitiesDataBlock : BaseDataBlock, IEntityDataBlock {

    public EntitiesDataBlock(IEnumerable entities, Type entityType, NavigationContext context) {
      this.EntitiesForSerialization = entities;
      this.EntityType = entityType;
      // Checked against the constructor argument, not the stored list, because the setter above
      // has already copied non-list input into a List<T>. An OrderBy result over entityType gives
      // true; a plain array gives false.
      this.IsOrdered = typeof(IOrderedEnumerable<>).MakeGenericType(entityType).IsAssignableFrom(entities.GetType());
      // True when the metadata store reports at least one subtype besides entityType itself.
      this.IsPolymorphic = EntityMetadataStore.Instance.GetSelfAndSubtypes(entityType).Length > 1;
      this.Context = context;
    }

    public Type EntityType { get; private set; }

    [DataMember]
    public ITypeWrapper EntityTypeWrapper {
      get {
        return this.EntityType.CreateTypeWrapper();
      }
      set {
        this.EntityType = value.Type;
      }
    }

    /// <summary>
    /// The getter casts lazily, so each element is cast to IEntity only as the sequence is
    /// enumerated.
    /// </summary>
    public IEnumerable<IEntity> Entities {
      get {
        return this.EntitiesForSerialization.Cast<IEntity>();
      }
      set {
        this.EntitiesForSerialization = value;
      }
    }

    // internal for serialization purposes only
    [DataMember]
    internal IEnumerable EntitiesForSerialization { 
      get {
        return this._entitiesList;
      } 
      set {
        // List<T> input is kept by reference. Anything else goes through Enumerable.ToList with
        // dynamic binding, so the call binds to the runtime element type: an IEnumerable<T> yields
        // a List<T> rather than a list of objects.
        if (value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)) {
          this._entitiesList = value;
        } else {
          this._entitiesList = Enumerable.ToList((dynamic)value);
        }
      } 
    }
    [DataMember]
    public Boolean IsOrdered { get; internal set; }
    [DataMember]
    public Boolean IsPolymorphic { get; internal set; }
    [DataMember]
    public NavigationContext Context { get; internal set; }

    public override Object Resolve(EntityQueryResult helper) {

      var result = helper.UpdateDataSet(this, this.Context);
      return result;

    }

    /// <summary>
    /// Entities are grouped by runtime type so each subtype is passed to GetRelatedEntities
    /// separately, with the same context. The result, produced lazily, lists the block's own
    /// entities first and the related entities after them.
    /// </summary>
    IEnumerable<Object> IEntityDataBlock.GetEntities() {
      var entities = this.EntitiesForSerialization.Cast<Object>();
      var entityGroups = entities.GroupBy(e => e.GetType());
      var relatedEntities =
        entityGroups.SelectMany(
          grp => RelatedEntityFns.GetRelatedEntities(grp.Key, grp.Cast<Object>(), this.Context));
      return entities.Concat(relatedEntities);
    }

    // cannot use ReadOnlyCollection as it is not DataContract serializable.
    private IEnumerable _entitiesList;
  }

  /// <summary>
  /// An ordered group of child blocks that acts as an IList&lt;IDataBlock&gt;; every list operation
  /// forwards to Blocks.
  /// </summary>
  [DataContract]
  internal class TupleDataBlock : BaseDataBlock, IList<IDataBlock> {

    public TupleDataBlock() {
      this.Blocks = new List<IDataBlock>();
    }

    /// <summary>
    /// Resolves the children in list order, so the result array has one element per child at the
    /// same index. For example, an entity block followed by a primitive block resolves to a
    /// two-element array.
    /// </summary>
    public override object Resolve(EntityQueryResult helper) {
      List<Object> list = new List<object>();
      foreach (IDataBlock block in this) {

        object value = block.Resolve(helper);
        list.Add(value);

      }
      return list.ToArray();
    }

    /// <summary>
    /// Flattens by asking each child for its own data blocks rather than returning the children
    /// themselves.
    /// </summary>
    public override IEnumerable<IDataBlock> GetDataBlocks() {
      return this.Blocks.SelectMany(b => b.GetDataBlocks());
    }

    [DataMember]
    public List<IDataBlock> Blocks;

    #region IList<IResultBlock> Members

    public int IndexOf(IDataBlock item) {
      return this.Blocks.IndexOf(item);
    }

    public void Insert(int index, IDataBlock item) {
      this.Blocks.Insert(index, item);
    }

    public void RemoveAt(int index) {
      this.Blocks.RemoveAt(index);
    }

    public IDataBlock this[int index] {
      get {
        return this.Blocks[index];
      }
      set {
        this.Blocks[index] = value;
      }
    }

    #endregion

    #region ICollection<IResultBlock> Members

    public void Add(IDataBlock item) {
      this.Blocks.Add(item);
    }

    public void Clear() {
      this.Blocks.Clear();
    }

    public bool Contains(IDataBlock item) {
      return this.Blocks.Contains(item);
    }

    public void CopyTo(IDataBlock[] array, int arrayIndex) {
      this.Blocks.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return this.Blocks.Count; }
    }

    /// <summary>
    /// Reports the list's own IList.IsReadOnly, which for List&lt;T&gt; is false.
    /// </summary>
    public bool IsReadOnly {
      get { return ((IList)this.Blocks).IsReadOnly; }
    }

    public bool Remove(IDataBlock item) {
      return this.Blocks.Remove(item);
    }

    #endregion

    #region IEnumerable<IResultBlock> Members

    public IEnumerator<IDataBlock> GetEnumerator() {
      return this.Blocks.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable)this.Blocks).GetEnumerator();
    }

    #endregion

  }

  /// <summary>
  /// The same forwarding list as TupleDataBlock, but over TupleDataBlock children, so Resolve
  /// yields an array whose elements are each child's object array.
  /// </summary>
  [DataContract]
  internal class TuplesDataBlock : BaseDataBlock, IList<TupleDataBlock> {

    public TuplesDataBlock() {
      this.Blocks = new List<TupleDataBlock>();
    }

    public override object Resolve(EntityQueryResult helper) {
      List<Object> list = new List<object>();
      foreach (var block in this) {

        object value = block.Resolve(helper);
        list.Add(value);

      }
      return list.ToArray();
    }

    public override IEnumerable<IDataBlock> GetDataBlocks() {
      return this.Blocks.SelectMany(b => b.GetDataBlocks());
    }

    [DataMember]
    public List<TupleDataBlock> Blocks;
    
    #region IList<IResultBlock> Members

    public int IndexOf(TupleDataBlock item) {
      return this.Blocks.IndexOf(item);
    }

    public void Insert(int index, TupleDataBlock item) {
      this.Blocks.Insert(index, item);
    }

    public void RemoveAt(int index) {
      this.Blocks.RemoveAt(index);
    }

    public TupleDataBlock this[int index] {
      get {
        return this.Blocks[index];
      }
      set {
        this.Blocks[index] = value;
      }
    }

    #endregion

    #region ICollection<IResultBlock> Members

    public void Add(TupleDataBlock item) {
      this.Blocks.Add(item);
    }

    public void Clear() {
      this.Blocks.Clear();
    }

    public bool Contains(TupleDataBlock item) {
      return this.Blocks.Contains(item);
    }

    public void CopyTo(TupleDataBlock[] array, int arrayIndex) {
      this.Blocks.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return this.Blocks.Count; }
    }

    public bool IsReadOnly {
      get { return ((IList)this.Blocks).IsReadOnly; }
    }

    public bool Remove(TupleDataBlock item) {
      return this.Blocks.Remove(item);
    }

    #endregion

    #region IEnumerable<IResultBlock> Members

    public IEnumerator<TupleDataBlock> GetEnumerator() {
      return this.Blocks.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable)this.Blocks).GetEnumerator();
    }

    #endregion

  }

  /// <summary>
  /// Holds one value already in its final form, which Resolve returns unchanged. PrimitiveType is
  /// serialized only through PrimitiveTypeWrapper.
  /// </summary>
  [DataContract]
  internal class PrimitiveDataBlock : BaseDataBlock {

    public PrimitiveDataBlock(Object item, Type primitiveType) {
      this.PrimitiveType = primitiveType;
      this.Value = item;
    }

    public override object Resolve(EntityQueryResult helper) {
      return this.Value;
    }

    public Type PrimitiveType { get; private set; }
    [DataMember]
    public ITypeWrapper PrimitiveTypeWrapper {
      get {
        return this.PrimitiveType.CreateTypeWrapper();
      }
      set {
        this.PrimitiveType = value.Type;
      }
    }

    [DataMember]
    public Object Value { get; set; }
    [DataMember]
    internal Boolean RequiresListConversion { get; set; }
  }

  /// <summary>
  /// Holds a list of primitive values, built by MakeResultList for PrimitiveType when the block is
  /// constructed.
  /// </summary>
  [DataContract]
  internal class PrimitivesDataBlock : BaseDataBlock {

    public PrimitivesDataBlock(IEnumerable values, Type primitiveType) {
      this.PrimitiveType = primitiveType;
      this.Values = DataBlockFns.MakeResultList(this.PrimitiveType, values, true);
    }

    /// <summary>
    /// When Values is a plain Object[], it is passed through MakeResultList again for PrimitiveType
    /// before being returned; any other IList is returned as stored.
    /// </summary>
    public override object Resolve(EntityQueryResult helper) {
      if (this.Values is Object[]) {
        IList lst = DataBlockFns.MakeResultList(this.PrimitiveType, this.Values, true);
        return lst;
      } else {
        return this.Values;
      }
    }

    public Type PrimitiveType { get; private set; }
    [DataMember]
    public ITypeWrapper PrimitiveTypeWrapper {
      get {
        return this.PrimitiveType.CreateTypeWrapper();
      }
      set {
        this.PrimitiveType = value.Type;
      }
    }
    [DataMember]
    public IList Values { get; set; }

  }
}
