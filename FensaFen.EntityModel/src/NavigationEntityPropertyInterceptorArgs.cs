/*
 * Models navigation properties, whose values are related entities reached through an entity
 * relation rather than stored fields. The abstract base resolves its relation link on first use
 * from EntityMetadataStore and caches it. The scalar and list subclasses read and write through
 * entity references obtained from EntityAspect. Each call takes one of three paths: a
 * serialization path that skips interceptors, an interceptor path when the entity group enables
 * interception, or a direct call on the reference. The surrogate carries the constructor arguments
 * through data contract serialization and rebuilds an equivalent property without registering it
 * in the metadata store.
 */
using System;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {

    /// <summary>
    /// EntityProperty property that represents and Entity Navigation property
    /// </summary>
    public abstract class NavigationEntityProperty : EntityProperty {
        /// <summary>
        /// Cached link filled on the first RelationLink access and never recomputed afterwards.
        /// </summary>
        private EntityRelationLink _link;

        /// <summary>
        /// Is this a navigation property that returns a single entity
        /// </summary>
        public abstract Boolean IsScalar {
            get;
        }

        /// <summary>
        /// Base constructor for all navigation properties. It runs before the subclass constructor
        /// body, so the subclass interceptors are still unassigned when the property is registered
        /// with the metadata store.
        /// </summary>
        public NavigationEntityProperty(Type entityType, String propertyName, Type dataType, Boolean isNullable, 
            String relationName, QueryDirection queryDirection, Boolean isCollectionReadOnly = false,
            Boolean shouldUpdateMetadataStore = true ) :
            base(entityType, propertyName, dataType, isNullable) {

            UnqualifiedRelationName = relationName;
            // The relation name is qualified by the owning entity type. RelationLink lookups and
            // Equals use this qualified form, while the surrogate carries the unqualified form so
            // that rebuilding can qualify it again.
            RelationName = EntityRelation.GetFullyQualifiedRelationName(entityType, relationName);
            QueryDirection = queryDirection;
            this.IsCollectionReadOnly = isCollectionReadOnly;

            // The surrogate passes false here, so a rebuilt property does not register itself a
            // second time.
            if (shouldUpdateMetadataStore) {
                EntityMetadataStore.Instance.UpdateNavigationProperty(this);
            }
            
        }

        /// <summary>
        /// is this a readonly navigation collection property.  This is used primarily for Linq
        /// </summary>
        public Boolean IsCollectionReadOnly {
          get;
          private set;
        }

        /// <summary>
        /// Attaches this property to the link on the relation that matches its direction. ToRole1
        /// selects ToRole1Link, and every other direction selects ToRole2Link. RelationLink calls
        /// it on its first access.
        /// </summary>
        internal void UpdateToNavigationProperty(EntityRelation relation) {
          if (QueryDirection == QueryDirection.ToRole1) {
            relation.ToRole1Link.ToNavigationEntityProperty = this;
          } else {
            relation.ToRole2Link.ToNavigationEntityProperty = this;
          }
        }
        /// <summary>
        /// Navigation property Reference strategy
        /// </summary>
        public EntityReferenceStrategy ReferenceStrategy {
            // The strategy lives on the link's ToRole, not on this property, so both the getter
            // and the setter force the lazy relation lookup.
            get { return RelationLink.ToRole.ReferenceStrategy; }
            set { RelationLink.ToRole.ReferenceStrategy = value; }
        }
        /// <summary>
        /// Fully qualified relation name that this property belongs to.
        /// </summary>
        public String RelationName {
            get;
            private set;
        }
        /// <summary>
        /// The relation name exactly as it was passed to the constructor, before qualification.
        /// </summary>
        public String UnqualifiedRelationName {
            get;
            private set;
        }
        /// <summary>
        /// Direction of the navigation property
        /// </summary>
        public QueryDirection QueryDirection {
            get;
            private set;
        }
        /// <summary>
        /// Actual EntityRelationLink for the navigation property
        /// </summary>
        public EntityRelationLink RelationLink {
            // On first access this looks up the relation by qualified name in the entity type's
            // assembly, attaches this property to the matching link on that relation, and then
            // builds the link for QueryDirection. Later accesses return the cached link.
            get {
                if (_link == null) {
                    var relation = EntityMetadataStore.Instance.GetEntityRelation(RelationName, EntityType.Assembly);
                    UpdateToNavigationProperty(relation);
                    _link = EntityRelationLink.From(relation, QueryDirection);
                }
              return _link;
            }
        }
        /// <summary>
        /// Whether the navigation property is a ManyToMany relationship
        /// </summary>
        public Boolean IsManyToMany {
          // Reading this forces link resolution through RelationLink.
          get { return RelationLink.EntityRelation.IsManyToMany; }
        }
        /// <summary>
        /// Gets the type of EntityReference from the entity, cast as an EntityReferenceBase
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>The entity reference for this navigation property.</returns>
        public EntityReferenceBase GetEntityReference(Object entity) {
          // Wraps any object in its EntityAspect and returns the reference for this property's
          // link as the untyped base class.
          return EntityAspect.Wrap(entity).GetEntityReference(RelationLink);
        }
        internal EntityReferenceBase GetEntityReference(EntityAspect aspect) {
          return aspect.GetEntityReference(RelationLink);

        }

        /// <summary>
        /// Checks for quality with other NavigationEntityProperties
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>Whether equality passes validation</returns>
        public override bool Equals(object obj) {
            // Compares more than the base EntityProperty.Equals, which checks only EntityType and
            // Name. Two properties with the same name on the same type but different relations or
            // directions are unequal here.
            if (obj == this) { return true; }
            var prop2 = obj as NavigationEntityProperty;
            if (prop2 == null) return false;
            return (
              Name == prop2.Name &&
              RelationName == prop2.RelationName &&
              QueryDirection == prop2.QueryDirection &&
              EntityType == prop2.EntityType &&
              DataType == prop2.DataType &&
              IsNullable == prop2.IsNullable &&
              IsScalar == prop2.IsScalar
              );
        }
        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode() {
            // Uses the short type names rather than the Type objects. Properties that Equals
            // treats as equal have identical Type objects and therefore identical names, so they
            // always produce the same hash.
            return Name.GetHashCode() ^
                RelationName.GetHashCode() ^
                this.QueryDirection.GetHashCode() ^
                EntityType.Name.GetHashCode() ^
                IsNullable.GetHashCode() ^
                IsScalar.GetHashCode() ^
                DataType.Name.GetHashCode();
        }
    }

    /// <summary>
    /// EntityProperty that represents a scalar navigation property.
    /// </summary>
    /// <typeparam name="TInstance">Type of the instance containing the property</typeparam>
    /// <typeparam name="TValue">Type of the property</typeparam>
    public class NavigationScalarEntityProperty<TInstance, TValue> : NavigationEntityProperty, IHasPropertyInterceptors where TInstance : class
      where TValue : class {
        /// <summary>
        /// The getter interceptor's core action reads through the entity reference. Its args
        /// factory builds navigation get args bound to this property and the intercepted instance.
        /// </summary>
        public NavigationScalarEntityProperty(String propertyName, Boolean isNullable, String relationName, QueryDirection queryDirection, Boolean shouldUpdateMetadataStore = true) :
            base(typeof(TInstance), propertyName, typeof(TValue), isNullable, relationName, queryDirection, false, shouldUpdateMetadataStore) {

            GetterInterceptor = new PropertyInterceptor<TInstance, TValue, NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>>(
              propertyName, PropertyDirection.Get,
              (args) => {
                  args.Value = GetEntityReference(EntityAspect.Wrap(args.Instance)).GetValue();
              },
              (instance, context) => new NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>(this, instance, context));
        
            
            // IsReadOnly inspects the reflected CLR property declared on TInstance. A read-only
            // property gets no setter interceptor, and the IHasPropertyInterceptors view then
            // reports null.
            if (IsReadOnly) {
                SetterInterceptor = null;
            } else {
                SetterInterceptor = new PropertyInterceptor<TInstance, TValue, NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>>(
                  propertyName, PropertyDirection.Set,
                  (args) => {
                      // An intercepted set still passes through the verification path before the
                      // reference is written.
                      SetValueWithVerification(EntityAspect.Wrap(args.Instance), args.Value);
                  },
                  (instance, context) => new NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context));
            }
        }

        /// <summary>
        /// Is this a scalar property
        /// </summary>
        public override Boolean IsScalar {
            get {
                return true;
            }
        }
        /// <summary>
        /// PropertyInterceptor triggered on gets
        /// </summary>
        public PropertyInterceptor<TInstance, TValue, NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>> GetterInterceptor {
            get;
            private set;
        }
        /// <summary>
        /// PropertyInterceptor triggered on sets
        /// </summary>
        public PropertyInterceptor<TInstance, TValue, NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>> SetterInterceptor {
            get;
            private set;
        }
        /// <summary>
        /// Returns the entity reference for an entity.  The entity reference handles
        /// setting and updates related to 
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>ScalarEntityReference</returns>
        public ScalarEntityReference<TValue> GetEntityReference(TInstance instance) {
            return GetEntityReference(EntityAspect.Wrap(instance));
        }
        private ScalarEntityReference<TValue> GetEntityReference(EntityAspect wrapper) {
            // A direct cast, so an InvalidCastException is thrown if the reference for this link
            // is not a ScalarEntityReference of TValue.
            return (ScalarEntityReference<TValue>)wrapper.GetEntityReference(RelationLink);
        }
        /// <summary>
        /// Gets the value on an instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>The value.</returns>
        public override object GetValue(object instance) {
            // Untyped entry point. An instance or value of the wrong type fails at this cast.
            return GetValue((TInstance)instance);
        }
        /// <summary>
        /// public general get method.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>TValue</returns>
        public TValue GetValue(TInstance instance) {
            // A null owner yields null, because TValue is constrained to a class.
            if (instance == null) return default(TValue);
            EntityAspect wrapper = EntityAspect.Wrap(instance);
            // While the owner is being serialized, this branch reads the reference's raw Value and
            // bypasses the interceptors.
            if (wrapper.SerializationContext != null) {
                TValue ret = (TValue)GetEntityReference(wrapper).Value;

                // Only when a ShouldSerializePredicate is present: a deleted or detached owner, or
                // a related value the predicate rejects, serializes as null. The predicate
                // receives the value paired with this property.
                if (wrapper.SerializationContext.ShouldSerializePredicate != null) {
                    if (wrapper.EntityState.IsDeletedOrDetached() || !wrapper.SerializationContext.ShouldSerializePredicate(new ObjectWithContext(ret, this))) {
                        return default(TValue);
                    }
                }
                // The null-entity sentinel is collapsed to a real null, so serialized output
                // carries either null or an actual entity.
                if (ret == null || EntityAspect.Wrap(ret).IsNullEntity) {
                    return default(TValue);
                } else {
                    return ret;
                }
            }
            // With interception enabled, the getter interceptor runs, and its core action calls
            // the same reference GetValue as the direct branch below.
            if (wrapper.EntityGroup.PropertyInterceptionEnabled) { 
                return GetterInterceptor.GetValue(instance);
            } else {
                return GetEntityReference(wrapper).GetValue();
            }
        }
        /// <summary>
        /// Sets the value on an instance
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="value">The value.</param>
        public override void SetValue(object instance, object value) {
            SetValue((TInstance)instance, (TValue)value);
        }
        /// <summary>
        /// public genera set method
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="value">The value.</param>
        public void SetValue(TInstance instance, TValue value) {
            // There are three routes. Serialization writes raw with no verification or
            // interception, interception goes through SetterInterceptor, and otherwise the value
            // goes through verification.
            EntityAspect wrapper = EntityAspect.Wrap(instance);
            if (wrapper.SerializationContext != null) {
                SetValueRaw(wrapper, value);
            } else {
                if (wrapper.EntityGroup.PropertyInterceptionEnabled) { 
                    SetterInterceptor.SetValue(instance, value);
                } else {
                    SetValueWithVerification(wrapper, value);
                }
            }
        }
        private void SetValueWithVerification(EntityAspect wrapper, TValue newValue) {
            // Verification runs only when the owner has an engine, that engine is enabled, and the
            // entity group allows verification. A false result from VerifyBefore cancels the set
            // entirely, and VerifyAfter runs only after a completed write. VerifyBefore itself
            // returns true when the member's setter options do not ask for before-verification.
            if (wrapper.VerifierEngine != null && wrapper.VerifierEngine.Enabled && wrapper.EntityGroup.VerificationEnabled) {
                if (!this.VerifyBefore(wrapper, newValue))
                    return;

                SetValueWithChangeNotification(wrapper, newValue);

                VerifyAfter(wrapper, newValue);
            } else {
                SetValueWithChangeNotification(wrapper, newValue);
            }

        }
        /// <summary>
        /// Adds nothing beyond SetValueRaw, so both verification branches end in the same write.
        /// </summary>
        private void SetValueWithChangeNotification(EntityAspect wrapper, TValue newValue) {
            SetValueRaw(wrapper, newValue);
        }
        /// <summary>
        /// Final write step shared by every set route.
        /// </summary>
        private void SetValueRaw(EntityAspect wrapper, TValue newValue) {
            EntityAspect newWrapper = EntityAspect.Wrap(newValue);
            ScalarEntityReference<TValue> reference = GetEntityReference(wrapper);

            // The key check applies only when the reference's owner is not being serialized, so
            // deserialization may assign null freely.
            if (reference.FromWrapper.SerializationContext == null) {
              // Null and the null entity are treated alike. Both are rejected when any FromRole
              // property is part of the key. For example, if the foreign key on this side is part
              // of the owner's key, clearing the navigation property would leave that key without
              // a value, so it throws.
              if (newValue == null || newWrapper.IsNullEntity) {
                  if (reference.Link.FromRole.Properties.Any(p => p.IsPartOfKey)) {
                      throw new Exception("You may not set a navigation property to a null value or the null entity if its underlying Foreign Key is the Primary Key (or is part of the Primary Key).");
                  }
              }
            }
            reference.SetValue(newValue);
        }

        #region IHasPropertyInterceptors Members

        /// <summary>
        /// The explicit interface members expose the typed interceptors through their base type.
        /// For a read-only property, the setter is null.
        /// </summary>
        PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
            get { return GetterInterceptor; }
        }

        PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
            get { return SetterInterceptor; }
        }

        #endregion
    }

    /// <summary>
    /// EntityProperty that represents a collection navigation property.
    /// </summary>
    /// <typeparam name="TInstance">Type of the instance containing the property</typeparam>
    /// <typeparam name="TValue">Type of the property</typeparam>
    public class NavigationListEntityProperty<TInstance, TValue> : NavigationEntityProperty, IHasPropertyInterceptors
      where TInstance : class 
      where TValue : class {

        /// <summary>
        /// Only a getter interceptor is built. List navigation properties have no setter
        /// interceptor because assignment is handled only by SetValue's serialization case.
        /// </summary>
        public NavigationListEntityProperty(String propertyName, Boolean isNullable, String relationName, QueryDirection queryDirection, 
          Boolean isCollectionReadOnly = false, Boolean shouldUpdateMetadataStore = true) :
            base(typeof(TInstance), propertyName, typeof(TValue),
              isNullable, relationName, queryDirection, isCollectionReadOnly, shouldUpdateMetadataStore) {

            GetterInterceptor = new PropertyInterceptor<TInstance, RelatedEntityList<TValue>, NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>>(
              propertyName, PropertyDirection.Get,
              (args) => {
                  // The core action returns the reference's list value for the intercepted
                  // instance.
                  args.Value = GetEntityReference(args.Instance).GetListValue();
              },
              (instance, context) => new NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>(this, instance, context));
        }

        /// <summary>
        /// Is this a scalar property
        /// </summary>
        public override Boolean IsScalar {
            get {
                return false;
            }
        }
        /// <summary>
        /// PropertyInterceptor triggered on gets
        /// </summary>
        public PropertyInterceptor<TInstance, RelatedEntityList<TValue>, NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>> GetterInterceptor {
            get;
            private set;
        }
        /// <summary>
        /// Gets the value on an instance.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>The value.</returns>
        public override object GetValue(object instance) {
            return GetValue((TInstance)instance);
        }
        /// <summary>
        /// Sets the value on an instance
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <param name="value">The value.</param>
        public override void SetValue(object instance, object value) {
            // Assignment is accepted only when the owner type's metadata is code-first and the
            // owner is currently being serialized. In that case the reference's internal list is
            // replaced. Every other call throws NotSupportedException.
            if (EntityMetadataStore.Instance.GetEntityMetadata(typeof(TInstance)).IsCodeFirst) {
                var wrapper = EntityAspect.Wrap(instance);
                if (wrapper.SerializationContext != null) {
                    GetEntityReference(wrapper).SetInternalList(value);
                    return;
                }
            }
            throw new NotSupportedException("Sets on List Navigation properties are not supported");

        }

        /// <summary>
        /// public general get method.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>TValue</returns>
        public RelatedEntityList<TValue> GetValue(TInstance instance) {
            // A null owner yields a null list, not an empty one.
            if (instance == null) return null;
            EntityAspect wrapper = EntityAspect.Wrap(instance);
            if (wrapper.SerializationContext != null) {
                return GetValueForSerialization(wrapper);
            }
            // Interception, when enabled, wraps the same GetListValue call as the direct return
            // below.
            if (wrapper.EntityGroup.PropertyInterceptionEnabled) {
                return GetterInterceptor.GetValue(instance);
            }
            return GetEntityReference(wrapper).GetListValue();
        }
        /// <summary>
        /// Starts from the reference's InternalList. Without a predicate, that list is returned
        /// unfiltered. With a predicate, a deleted or detached owner gets a list filtered by a
        /// predicate that rejects everything, and otherwise the list is filtered by the
        /// serialization predicate.
        /// </summary>
        private RelatedEntityList<TValue> GetValueForSerialization(EntityAspect ew) {
            RelatedEntityList<TValue> ret = GetEntityReference(ew).InternalList;
            if (ew.SerializationContext.ShouldSerializePredicate != null) {
                if (ew.EntityState.IsDeletedOrDetached()) {
                    ret = ret.FilterBy(o => false, this);
                } else {
                    ret = ret.FilterBy(ew.SerializationContext.ShouldSerializePredicate, this);
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the entity reference for an entity.  The entity reference handles
        /// setting and updates related to 
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>ListEntityReference</returns>
        public ListEntityReference<TValue> GetEntityReference(TInstance instance) {
            return GetEntityReference(EntityAspect.Wrap(instance));
        }
        private ListEntityReference<TValue> GetEntityReference(EntityAspect wrapper) {
            // A direct cast, so an InvalidCastException is thrown if the reference for this link
            // is not a ListEntityReference of TValue.
            return (ListEntityReference<TValue>)wrapper.GetEntityReference(RelationLink);
        }

        #region IHasPropertyInterceptors Members

        PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
            get { return GetterInterceptor; }
        }

        PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
            // Always null, since list navigation properties never build a setter interceptor.
            get { return null; }
        }

        #endregion
    }
    
  /// <summary>
  /// Serialization surrogate for a navigation entity property
  /// </summary>
  [System.Runtime.Serialization.DataContractAttribute]
  public class NavigationEntityPropertySurrogate {
    /// <summary>
    /// Set when the surrogate wraps a live property for serialization, or when the surrogate has
    /// already been rebuilt. The other fields are filled only by the data member setters during
    /// deserialization.
    /// </summary>
    private NavigationEntityProperty _originalValue;
    private Boolean _isScalar;
    private Type _entityType;
    private String _name;
    private Type _dataType;
    private Boolean _isNullable;
    private string _unqualifiedRelationName;
    private QueryDirection _queryDirection;
    private Boolean _isCollectionReadOnly;
    /// <summary>
    /// Wraps a live property. The getters below read from it when serializing.
    /// </summary>
    internal NavigationEntityPropertySurrogate(NavigationEntityProperty property) {
      _originalValue = property;
    }

    /// <summary>
    /// Returns the cached property if there is one. Otherwise it constructs the scalar or list
    /// generic type, closed over the deserialized entity and data types, and caches it. Both
    /// branches pass false as the last argument, shouldUpdateMetadataStore, and the list branch
    /// also passes the read-only flag.
    /// </summary>
    internal NavigationEntityProperty ToNavigationEntityProperty() {
      if (_originalValue != null) return _originalValue;
      if (_isScalar) {
        _originalValue = (NavigationEntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationScalarEntityProperty<,>),
            new Type[] { _entityType, _dataType },
            _name, _isNullable, _unqualifiedRelationName, _queryDirection, false
            );
      } else {
        _originalValue = (NavigationEntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationListEntityProperty<,>),
            new Type[] { _entityType, _dataType },
            _name, _isNullable, _unqualifiedRelationName, _queryDirection, _isCollectionReadOnly, false
            );
      }
      return _originalValue;
    }

    /// <summary>
    /// Each data member reads from the wrapped property when serializing and writes into a private
    /// field when deserializing. The two type members travel as ITypeWrapper and are unwrapped to
    /// Type on set.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public Boolean IsScalar {
      get { return _originalValue.IsScalar; }
      set { _isScalar = value; }
    }
    [System.Runtime.Serialization.DataMember]
    public ITypeWrapper EntityTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(_originalValue.EntityType); }
      set { _entityType = value.Type; }
    }
    [System.Runtime.Serialization.DataMember]
    public String Name {
      get { return _originalValue.Name; }
      set { _name = value; }
    }
    [System.Runtime.Serialization.DataMember]
    public ITypeWrapper DataTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(_originalValue.DataType); }
      set { _dataType = value.Type; }
    }

    [System.Runtime.Serialization.DataMember]
    public Boolean IsNullable {
      get { return _originalValue.IsNullable; }
      set { _isNullable = value; }
    }

    /// <summary>
    /// The unqualified name is sent because the rebuilding constructor qualifies it again from the
    /// entity type.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public String UnqualifiedRelationName {
      get { return _originalValue.UnqualifiedRelationName; }
      set { _unqualifiedRelationName = value; }
    }

    [System.Runtime.Serialization.DataMember]
    public QueryDirection QueryDirection {
      get { return _originalValue.QueryDirection; }
      set { _queryDirection = value; }
    }

    [System.Runtime.Serialization.DataMember]
    public Boolean IsCollectionReadOnly {
      get { return _originalValue.IsCollectionReadOnly; }
      set { _isCollectionReadOnly = value; }
    }
  }

}
