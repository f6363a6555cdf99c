using System;
using System.ComponentModel;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using FensaFen.Core;
using System.Xml.Serialization;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Required wrapper for "id-based: POCO Entities
  /// </summary>
  /// <remarks>
  /// This class should never need to be referenced directly.
  /// </remarks>
  [DataContract]
  internal class PocoEntityAspect : EntityAspect {
    
    /// <summary>
    /// Allows the basic entity instance to be used as the original backup. May get set to 'null' after being serialized which
    /// allows an independent copy to be created.
    /// </summary>
    [DataMember]
    internal object _originalBackupEntity;

    /// <summary>
    /// Proposed copy, made only while EntityVersion is Proposed; unlike the original backup it
    /// carries no DataMember, so it never survives serialization.
    /// </summary>
    internal object _proposedBackupEntity;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="entity"></param>
    internal PocoEntityAspect(Object entity)
      : this(entity, true) {
    }

    /// <summary>
    /// With trackChanges false no backup is taken and property-change events are not observed, so
    /// edits made directly on the entity leave EntityState untouched.
    /// </summary>
    internal PocoEntityAspect(Object entity, bool trackChanges)
      : base(entity) 
    {
      if (trackChanges) {
        // Force a copy of the initial entity to serve as the backupVersion right away.
        CreateBackupVersionIfNecessary();

        var npc = entity as INotifyPropertyChanged;
        if (npc != null) {
          npc.PropertyChanged += UnderlyingEntityPropertyChanged;
        }
      }
    }

    // Used when serializing an entity.
    [OnSerializing]
    internal void OnSerializing(StreamingContext context) {
      // Copies the thread's context so this aspect keeps its own settings; a null or Deserializing
      // state is replaced by Serializing so the serialized members see the correct direction.
      var sCtx = SerializationContext.ThreadLocalValue;
      if (sCtx != null) {
        SerializationContext = new SerializationContext(sCtx);
      }
      else {
        SerializationContext = null;
      }

      if (SerializationContext == null || SerializationContext.State == SerializationState.Deserializing) {
        SerializationContext = SerializationContext.Serializing;
      }
    }

    [OnSerialized]
    internal void OnSerialized(StreamingContext context) {
      SerializationContext = null;
    }

    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context) {
      SerializationContext = SerializationContext.Deserializing;
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context) {
      SerializationContext = null;
    }

    // DataContract serialization merely sets this to the unwrapped entity
    // which then needs to get rewrapped.
    [DataMember]
    internal object SerializedEntity {
      get { return Entity; }
      set {
        // The deserialized entity arrives bare, so it is re-bound to this aspect or registered in
        // the aspect map.
        Entity = value;
        UpdateEntityAspect(Entity, true);
      }
    }

    /// <summary>
    /// Clone constructor: the current entity is deep copied while the original backup is shared by
    /// reference, so both wrappers report the same original values.
    /// </summary>
    private PocoEntityAspect(PocoEntityAspect wrapper)
      : base(DeepClone(wrapper.Entity)) {
      UpdateEntityAspect(Entity, true);
      // Opt for copy by reference here since we are cloning and want to keep the original backup.
      _originalBackupEntity = wrapper._originalBackupEntity;
      // The shared backup keeps any aspect it already has; only a bare backup gets a fresh aspect
      // of its own rather than this one.
      UpdateEntityAspect(_originalBackupEntity, false);
      EntityState = wrapper.EntityState;
      EntitySetName = wrapper.EntitySetName;
    }


    /// <summary>
    /// An entity that already has an aspect is never overwritten. When useThisWrapper is true and
    /// the entity cannot hold an aspect, or already has one, this aspect is added to the map
    /// instead.
    /// </summary>
    internal void UpdateEntityAspect(object entity, bool useThisWrapper) {
      var pocoEntity = entity as IHasPocoEntityAspect;
      if (pocoEntity != null && pocoEntity.EntityAspect == null) {
        if (useThisWrapper) {
          pocoEntity.EntityAspect = this;
        }
        else {
          pocoEntity.EntityAspect = new PocoEntityAspect(entity);
        }
      } else {
        if (useThisWrapper) {
          AddAspectToMap(this);
        }
      }
    }

    private void UnderlyingEntityPropertyChanged(Object sender, PropertyChangedEventArgs e) {
      // Only Unchanged moves to Modified; Added or Deleted entities keep their state when a
      // property changes.
      if (EntityStateFns.IsUnchanged(EntityState)) {
        EntityState = EntityState.Modified;
      }
      // Property names that are not data properties, such as navigation properties, raise only the
      // general change event.
      var entityProperty = EntityGroup.DataProperties[e.PropertyName] as DataEntityProperty;
      if (entityProperty != null) {
        var value = entityProperty.GetValue(Entity);
        EntityGroup.OnEntityPropertyChanged(new EntityPropertyChangedEventArgs(this, entityProperty, value));
      }
      EntityGroup.OnEntityChanged(new EntityChangedEventArgs(this, EntityAction.Change));
    }

    /// <summary>
    /// Requires that the two wrappers contain identically typed instances.
    /// </summary>
    /// <param name="sourceWrapper"></param>
    /// <param name="properties"></param>
    /// <returns></returns>
    protected override bool AreEqual(EntityAspect sourceWrapper, IEnumerable<DataEntityProperty> properties) {
      if (sourceWrapper == null) return false;
      var sourceEntity = sourceWrapper.Entity;
      if (sourceEntity == null) return false;
      // Equality is per property via Object.Equals, so boxed values compare by value and
      // references by identity.
      var retVal = properties.All(p => Object.Equals(p.GetFunc(Entity), p.GetFunc(sourceEntity)));
      return retVal;
    }

    protected override void ReplaceAllCore(EntityAspect sourceWrapper, bool copy) {
      // 'replaceAll' the destEntity is the 'this';
      // 'replaceAll' sourceEntity is the arg wrapper
      // for POCO
      // Copy/replace all of destEntity with sourceEntity
      //   first need e.originalVersion = destEntity.origialVersion && e.prosposedVersion = destEntity.proposedVersion   => call it e1
      //   then make sourceEntity.originalVersion = e.originalVersion && sourceEnity.proposedVersion = e.proposedVersion  => call this e2
      //   then have destEntity = e2
      //   

      // POCO functionality
      CopyValues(sourceWrapper.Entity, Entity);
      // When the source has no original backup, this wrapper's own current values become its
      // original; otherwise the source's original is taken.
      var osourceEntity = ((PocoEntityAspect)sourceWrapper)._originalBackupEntity;
      if (osourceEntity == null) {
        ReplaceOriginalCore(this, copy);
      } else {
        _originalBackupEntity = copy ? DeepClone(osourceEntity) : osourceEntity;
      }
      _proposedBackupEntity = ((PocoEntityAspect)sourceWrapper)._proposedBackupEntity;
    }

    protected override void ReplaceOriginalCore(EntityAspect sourceWrapper, bool copy) {
      // For POCO
      // First make sourceEntity.originalVersion = destEntity.origVersion
      // then make destEntity.origVersion = destEntity
      // then make destEntity.proposedVersion = null.
      if (copy) {
        // Without copy the original shares the source instance, so later edits to that instance
        // also change the original values.
        _originalBackupEntity = DeepClone(sourceWrapper.Entity);
      } else {
        _originalBackupEntity = sourceWrapper.Entity;
      }
    }

    protected override void ReplaceCurrentOnLoadCore(EntityAspect sourceWrapper) {
      // For POCO - copy over values and make sure original points at sourceEntity.
      // Danger may be "too clever".
      CopyValues(sourceWrapper.Entity, Entity);
      // The source instance itself becomes the original, so it must not be edited afterwards.
      _originalBackupEntity = sourceWrapper.Entity;
    }

    // May need to add an EntityVersion param - which only updates that version.
    protected internal void CreateBackupVersionIfNecessary() {
      // Each backup is taken once, before the first change in its version; later calls keep the
      // first snapshot.
      if (EntityVersion == EntityVersion.Current) {
        if (_originalBackupEntity == null) {
          _originalBackupEntity = DeepClone(Entity);
        }
      } else if (EntityVersion == EntityVersion.Proposed) {
        if (_proposedBackupEntity == null) {
          _proposedBackupEntity = DeepClone(Entity);
        }
      }
    }

    protected internal override void ClearBackupVersion(EntityVersion version) {
      if (version == EntityVersion.Original) {
        _originalBackupEntity = null;
      } else {
        _proposedBackupEntity = null;
      }
    }

    protected override void RestoreBackupVersion(EntityVersion version) {
      if (version == EntityVersion.Original) {
        CopyValues(_originalBackupEntity, Entity);
      } else {
        CopyValues(_proposedBackupEntity, Entity);
      }
    }

    public override EntityAspect CloneCore() {
      var wrapper = new PocoEntityAspect(this);
      return wrapper;
    }

    /// <summary>
    /// Only data properties are copied; navigation properties on the destination keep their values.
    /// </summary>
    private void CopyValues(Object sourceEntity, Object destEntity) {
      var properties = EntityGroup.DataProperties;
      foreach (var dp in properties) {
        dp.SetFunc(destEntity, dp.GetFunc(sourceEntity));
      }
    }


    private static Object DeepClone(Object obj) {
      if (obj == null) return null;
      Object result = null;
      var dcs = new DataContractSerializer(obj.GetType());

      try {
        // The predicate rejects every object, narrowing the graph written during the clone to the
        // entity itself; the finally clears the thread context even if serialization throws.
        SerializationContext.SetSerializationPredicate(o => false);

        using(var memStream = new MemoryStream()) {
          dcs.WriteObject(memStream, obj);
          memStream.Position = 0;
          // Rewind the stream before reading it back, or ReadObject would start at the end.
          result = dcs.ReadObject(memStream);
        } 
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
      return result;
    }

    protected internal override void SetValueWithChangeTracking(DataEntityProperty property, Object newValue) {
      // The backup has to be taken before the setter runs, or it would capture the new value.
      if (EntityGroup.ChangeTrackingEnabled) {
        // This first call is a noop except on first modification to an object attached to an EntityManager.
        CreateBackupVersionIfNecessary();
      }
      property.SetFunc(Entity, newValue);
    }

    /// <summary>
    ///   Sets the value of the specified, but does not trigger any change events.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="newValue"></param>
    public override void SetValueRaw(DataEntityProperty property, Object newValue) {
      property.SetFunc(Entity, newValue);
    }

    /// <summary>
    ///   Returns the raw, unprocessed value for this property without triggering any events.
    /// </summary>
    /// <param name="property"></param>
    /// <returns></returns>
    public override Object GetValueRaw(DataEntityProperty property, EntityVersion version) {
      if (version == EntityVersion.Default) {
        version = EntityVersion;
      }
      // While editing in the Proposed version, Entity holds the edited values and the proposed
      // backup holds the values from before the edit began, which count as Current.
      if (version == EntityVersion.Current) {
        if (EntityVersion == EntityVersion.Proposed) {
          return property.GetFunc(_proposedBackupEntity);
        }
        return property.GetFunc(Entity);
      }

      if (version == EntityVersion.Proposed) {
        return property.GetFunc(Entity);
      }

      // With no original backup, for example when change tracking is off, the current values stand
      // in for the original.
      if (_originalBackupEntity != null) {
        return property.GetFunc(_originalBackupEntity);
      }

      return property.GetFunc(Entity);
    }

    /// <summary>
    /// Get the value of the specified <see cref="EntityProperty" />.
    /// </summary>
    /// <param name="property">Specified EntityProperty.</param>
    /// <returns>The associated value if any.</returns>
    public override object GetValue(EntityProperty property) {
      return property.GetValue(Entity);
    }

    /// <summary>
    /// Get the value of the specified <see cref="EntityProperty" /> corresponding
    /// to the specified version.
    /// </summary>
    /// <param name="property">Specified EntityProperty</param>
    /// <param name="version">Entity version to return.</param>
    /// <returns>The associated value.</returns>
    public override object GetValue(DataEntityProperty property, EntityVersion version) {
      if (version == EntityVersion.Default) {
        version = EntityVersion;
      }
      if (version == EntityVersion.Current) {
        if (EntityVersion == EntityVersion.Proposed) {
          return property.GetValue(_proposedBackupEntity);
        }
        return property.GetValue(Entity);
      }

      if (version == EntityVersion.Proposed) {
        return property.GetValue(Entity);
      }

      // Unlike the other branches, this path reads through GetFunc rather than GetValue.
      if (_originalBackupEntity != null) {
        return property.GetFunc(_originalBackupEntity);
      }
      return property.GetFunc(Entity);   
    }

    /// <summary>
    /// Set the value of the specified <see cref="EntityProperty" />.
    /// </summary>
    /// <param name="property">Specified EntityProperty.</param>
    /// <param name="value">Value to set.</param>
    public override void SetValue(EntityProperty property, object value) {
      property.SetValue(Entity, value);
    }

  }

}
