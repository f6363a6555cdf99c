namespace FensaFen.EntityModel {

  using System;
  using System.Linq;
  using System.Runtime.Serialization;

  using FensaFen.Core;

  [DataContract]
  /// <summary>
  /// Describes a navigation property in a Metadata class. An instance of this
  /// class can be accessed in a Metadata class in order to attach
  /// <see cref="IPropertyInterceptor">Property interceptors</see> to this property.<para/>
  /// </summary>
  public abstract class NavigationEntityProperty : EntityProperty {
    /// <exclude/>
    public NavigationEntityProperty(Type entityType, string propertyName, Type dataType, bool isNullable,
      String relationName, QueryDirection queryDirection, bool isCollectionReadOnly = false) :
      base(entityType, propertyName, dataType, isNullable) {

      UnqualifiedRelationName = relationName;
      // The relation is registered under a name qualified by the entity type, while the bare name
      // is kept separately.
      RelationName = EntityRelation.GetFullyQualifiedRelationName(entityType, relationName);
      QueryDirection = queryDirection;
      
      // Must run before any RelationLink access so the relation learns about this navigation
      // property, whichever of the two ends is created first.
      InitializeReferenceLinkage();
      IsCollectionReadOnly = isCollectionReadOnly;
    }

    /// <exclude/>
    public abstract bool IsScalar { get; }

    /// <exclude/>
    public bool IsCollectionReadOnly { get; private set; }

    internal void InitializeReferenceLinkage() {

      var relation = EntityRelation.GetEntityRelation(RelationName);
      // When the relation is not registered yet, this property is held by EntityRelation and
      // linked once the relation appears.
      if (relation == null) {
        // if it is not present yet it will be registered with this property.
        EntityRelation.RegisterNavigationProperty(this);
      } else {
        UpdateToNavigationProperty(relation);
      }

    }

    internal void UpdateToNavigationProperty(EntityRelation relation) {
      // ToRole1 fills the Role1 link end; every other direction fills Role2.
      if (QueryDirection == QueryDirection.ToRole1) {
        relation.ToRole1Link.ToNavigationEntityProperty = this;
      } else {
        relation.ToRole2Link.ToNavigationEntityProperty = this;
      }
    }

    /// <exclude/>
    public EntityReferenceStrategy ReferenceStrategy {
      get { return RelationLink.ToRole.ReferenceStrategy; }
      set { RelationLink.ToRole.ReferenceStrategy = value; }
    }

    /// <exclude/>
    public string RelationName { get; private set; }

    /// <exclude/>
    public string UnqualifiedRelationName { get; private set; }

    /// <exclude/>
    public QueryDirection QueryDirection { get; private set; }

    EntityRelationLink _link;

    /// <exclude/>
    public EntityRelationLink RelationLink {
      get {
        if (_link == null) {
          // Assumes the relation is registered by now; a null relation here would throw.
          var relation = EntityRelation.GetEntityRelation(RelationName);
          // Will only be registered on first time through - otherwise it will be a noop.
          if (QueryDirection == QueryDirection.ToRole1) {
            relation.ToRole1Link.ToNavigationEntityProperty = this;
          } else {
            relation.ToRole2Link.ToNavigationEntityProperty = this;
          }
          _link = EntityRelationLink.From(relation, QueryDirection);
        }

        return _link;
      }
    }


    /// <summary>
    /// True if the relation is an associative relation. False otherwise.
    /// </summary>
    public bool IsManyToMany {
      get {
        return RelationLink.EntityRelation.IsManyToMany;
      }
    }


    /// <exclude/>
    public EntityReferenceBase GetEntityReference(object entity) {
      // Wrapping here accepts a derived entity instance as well as the declared type.
      EntityWrapper wrapper = EntityWrapper.Wrap(entity); // in case superclass
      return wrapper.GetEntityReference(RelationLink);
    }
  }

  /// <summary>
  /// This class is used to intercept get and set calls for navigation properties.
  /// </summary>
  /// <typeparam name="TInstance">The type of the instance associated with this property.</typeparam>
  /// <typeparam name="TValue">The type of the value associated with this property.</typeparam>
  public class NavigationScalarEntityProperty<TInstance, TValue> : NavigationEntityProperty, IHasPropertyInterceptors
    where TInstance : class
    where TValue : class {
    /// <exclude/>
    public NavigationScalarEntityProperty(string propertyName, bool isNullable,
      string relationName, QueryDirection queryDirection) :
      base(typeof(TInstance), propertyName, typeof(TValue), isNullable, relationName, queryDirection) {

      GetterInterceptor = new PropertyInterceptor<TInstance, TValue, NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>>(
        propertyName,
        PropertyDirection.Get,
        (args) => {
          args.Value = GetEntityReference(EntityWrapper.Wrap(args.Instance)).GetValue();
        },
        (instance, context) => new NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>(this, instance, context));

      // A read-only property gets no setter interceptor, so a SetValue with interception enabled
      // would hit a null SetterInterceptor.
      if (IsReadOnly) {
        SetterInterceptor = null;
      } else {
        SetterInterceptor = new PropertyInterceptor<TInstance, TValue, NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>>(
          propertyName,
          PropertyDirection.Set,
          (args) => {
            SetValueWithVerification(EntityWrapper.Wrap(args.Instance), args.Value);
          },
          (instance, context) => new NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>(this, instance, context));

      }

    }

    /// <exclude/>
    public override bool IsScalar {
      get { return true; }
    }

    /// <summary>
    /// This class is returned in order to obtain the <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.AddActions">AddActions</see> and
    /// <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.RemoveActions">AddActions</see> method that can be used to associate an action
    /// with being called whenever the associated property's <see cref="GetValue(TInstance)">Getter</see> method is called.
    /// </summary>
    public PropertyInterceptor<TInstance, TValue, NavigationEntityPropertyGetInterceptorArgs<TInstance, TValue>> GetterInterceptor { get; private set; }

    /// <summary>
    /// This class is returned in order to obtain the <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.AddAction">AddActions</see> and
    /// <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.RemoveActions">AddActions</see> method that can be used to associate an action
    /// with being called whenever the associated property's <see cref="SetValue(TInstance,TValue)">Setter</see> method is called.
    /// </summary>
    public PropertyInterceptor<TInstance, TValue, NavigationEntityPropertySetInterceptorArgs<TInstance, TValue>> SetterInterceptor { get; private set; }

    /// <summary>
    /// Retrieves a <see cref="EntityReference{TEntity}"/> for this navigation property for an instance of the type associated with this property.
    /// </summary>
    /// <param name="instance">The target instance</param>
    /// <returns><see cref="EntityReference{TEntity}"/></returns>
    public ScalarEntityReference<TValue> GetEntityReference(TInstance instance) {
      return GetEntityReference(EntityWrapper.Wrap(instance));
    }

    private ScalarEntityReference<TValue> GetEntityReference(EntityWrapper wrapper) {
      return (ScalarEntityReference<TValue>)wrapper.GetEntityReference(RelationLink);
    }

    /// <summary>
    /// Gets the value of this navigation property for the types associated with this navigation property.
    /// </summary>
    public override object GetValue(object instance) {
      return GetValue((TInstance)instance);
    }

    /// <summary>
    /// Gets the value of this navigation property for the types associated with this navigation property.
    /// </summary>
    /// <param name="instance">The target instance</param>
    /// <returns>The value. If this is an  <see cref="ScalarEntityProperty{TInstance,TValue}"/> then 
    /// this could be Entity, otherwise it the value  could be a <see cref="RelatedEntityList{TEntity}"/> containing Entity </returns>
    
    public TValue GetValue(TInstance instance) {
      if (instance == null) return null;
      EntityWrapper wrapper = EntityWrapper.Wrap(instance);
      // During serialization the reference is read directly, skipping interceptors, so
      // serialization does not trigger interceptor actions.
      if (wrapper.SerializationContext != null) {
        var value = (TValue)(GetEntityReference(wrapper).Value);
        if (wrapper.SerializationContext.ShouldSerializePredicate != null) {
          // Deleted or detached entities, and values rejected by the predicate, serialize as null
          // when a predicate is present.
          if (wrapper.EntityState.IsDeletedOrDetached() || !wrapper.SerializationContext.ShouldSerializePredicate(
            new ObjectWithContext(value, this) )) {
            return null;
          }
        }
        // The null entity is turned into a real null for serialization.
        if (value == null || EntityWrapper.Wrap(value).IsNullEntity) return null;
        return value;
      } else if (wrapper.EntityGroup.PropertyInterceptionEnabled) {
        return GetterInterceptor.GetValue(instance);
      } else {
        return GetEntityReference(wrapper).GetValue();
      }
    }

    /// <summary>
    /// Sets the value of this navigation property for the types associated with this navigation property.
    /// </summary>
    public override void SetValue(object instance, object value) {
      SetValue((TInstance)instance, (TValue)value);
    }

    /// <summary>
    /// Sets the value of this navigation property for the types associated with this navigation property.
    /// </summary>
    /// <param name="instance">The target instance</param>
    /// <param name="value">The new value.</param>
    public void SetValue(TInstance instance,  TValue value) {
      var wrapper = EntityWrapper.Wrap(instance);
      if (wrapper.SerializationContext != null) {
        // While serializing, values are written without verification or interception.
        SetValueRaw(wrapper, value);
      } else if (wrapper.EntityGroup.PropertyInterceptionEnabled) {
        SetterInterceptor.SetValue(instance, value);
      } else {
        SetValueWithVerification(wrapper, value);
      }
    }

    private void SetValueWithVerification(EntityWrapper wrapper, TValue newValue) {
      // First see if we should do verification.
      if (wrapper.VerifierEngine != null && wrapper.VerifierEngine.Enabled && wrapper.EntityGroup.VerificationEnabled) {
        // A failed before-verification cancels the set, so after-verification only runs for values
        // actually written.
        if (!VerifyBefore(wrapper, newValue)) return;
        SetValueWithChangeNotification(wrapper, newValue);
        VerifyAfter(wrapper, newValue);
      } else {
        SetValueWithChangeNotification(wrapper, newValue);
      }
    }
    
    private void SetValueWithChangeNotification(EntityWrapper wrapper, TValue newValue) {
      SetValueRaw(wrapper, newValue);
    }
    
    private void SetValueRaw(EntityWrapper wrapper, TValue newValue) {
      var valueWrapper = EntityWrapper.Wrap(newValue);
      var entityRef = GetEntityReference(wrapper);
      // The key check is skipped during serialization so partially built graphs can be loaded.
      if (entityRef.FromWrapper.SerializationContext == null) {
        if (newValue == null || valueWrapper.IsNullEntity) {
          // If any foreign-key property on the from role is also part of the primary key, clearing
          // the link would break the key, so null and the null entity are rejected.
          if (entityRef.Link.FromRole.Properties.Any(p => p.IsPartOfKey)) {
            throw new Exception("You may not set a navigation property to a null value or the null entity if its underlying Foreign Key is the Primary Key (or is part of the Primary Key).");
          }
        }
      }
      entityRef.SetValue(newValue);
    }

    PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
      get { return GetterInterceptor; }
    }

    PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
      get { return SetterInterceptor; }
    }
  }

  /// <summary>
  /// This class is used to intercept get calls for navigation properties.
  /// </summary>
  /// <typeparam name="TInstance">The type of the instance associated with this property.</typeparam>
  /// <typeparam name="TValue">The type of the value associated with this property.</typeparam>
  public class NavigationListEntityProperty<TInstance, TValue> : NavigationEntityProperty, IHasPropertyInterceptors
    where TInstance : class
    where TValue : class {

    /// <exclude/>
    public NavigationListEntityProperty(string propertyName, bool isNullable, string relationName,
      QueryDirection queryDirection, bool isCollectionReadOnly = false) :
      base(typeof(TInstance), propertyName, typeof(TValue), isNullable, relationName, queryDirection, isCollectionReadOnly) {

      GetterInterceptor = new PropertyInterceptor<TInstance, RelatedEntityList<TValue>, NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>>(
        propertyName,
        PropertyDirection.Get,
        (args) => {
          args.Value = GetEntityReference(args.Instance).GetListValue();
        },
        (instance, context) => new NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>(this, instance, context));

    }

    /// <exclude/>
    public override bool IsScalar {
      get { return false; }
    }

    /// <summary>
    /// This class is returned in order to obtain the <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.AddActions">AddActions</see> and
    /// <see cref="PropertyInterceptor{TInstance,TProperty,TPropertyInterceptorArgs}.RemoveActions">AddActions</see> method that can be used to associate an action
    /// with being called whenever the associated property's <see cref="GetValue(TInstance)">Getter</see> method is called.
    /// </summary>
    public PropertyInterceptor<TInstance, RelatedEntityList<TValue>, NavigationEntityPropertyGetInterceptorArgs<TInstance, RelatedEntityList<TValue>>> GetterInterceptor { get; private set; }

    /// <exclude/>
    public override object GetValue(object instance) {
      return GetValue((TInstance)instance);
    }

    /// <exclude/>
    public override void SetValue(object instance, object value) {
      // Collection navigation properties are changed through the returned list, never by
      // assignment.
      throw new NotSupportedException("Sets on List Navigation properties are not supported");
    }

    /// <summary>
    /// Retrieves a <see cref="EntityReference{TEntity}"/> for this navigation property for an instance of the type associated with this property.
    /// </summary>
    /// <param name="instance">The target instance</param>
    /// <returns><see cref="EntityReference{TEntity}"/></returns>
    /// <returns>RelatedEntityList&lt;TValue&gt;.</returns>
    public RelatedEntityList<TValue> GetValue(TInstance instance) {
      if (instance == null) return null;
      EntityWrapper wrapper = EntityWrapper.Wrap(instance);
      if (wrapper.SerializationContext != null) {
        return GetValueForSerialization(wrapper);
      } else if (wrapper.EntityGroup.PropertyInterceptionEnabled) {
        return GetterInterceptor.GetValue(instance);
      } else {
        return GetEntityReference(wrapper).GetListValue();
      }
    }

    private RelatedEntityList<TValue> GetValueForSerialization(EntityWrapper ew) {
      var list = GetEntityReference(ew).InternalList;
      if (ew.SerializationContext.ShouldSerializePredicate != null) {
        if (ew.EntityState.IsDeletedOrDetached()) {
          // A deleted or detached owner serializes an empty filtered list rather than its members.
          list = list.FilterBy((o) => false, this);
        } else {
          list = list.FilterBy(ew.SerializationContext.ShouldSerializePredicate, this);
        }
      }
      return list;
    }

    /// <summary>
    /// Retrieves a <see cref="ListEntityReference{TEvalue}"/> for this navigation property for a specific instance of the type associated with this property.
    /// </summary>
    /// <param name="instance">The instance.</param>
    /// <returns>A ListEntityReference.</returns>
    public ListEntityReference<TValue> GetEntityReference(TInstance instance) {
      return GetEntityReference(EntityWrapper.Wrap(instance));
    }

    private ListEntityReference<TValue> GetEntityReference(EntityWrapper wrapper) {
      return (ListEntityReference<TValue>)wrapper.GetEntityReference(RelationLink);
    }

    PropertyInterceptor IHasPropertyInterceptors.GetterInterceptor {
      get { return GetterInterceptor; }
    }

    PropertyInterceptor IHasPropertyInterceptors.SetterInterceptor {
      // List properties have no setter interceptor, so interface callers always get null.
      get { return null; }
    }
  }
}
