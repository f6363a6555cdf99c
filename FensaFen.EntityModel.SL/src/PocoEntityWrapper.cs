/*
 * Wraps an arbitrary object as an entity, reading and writing its properties through each
 * DataEntityProperty's GetFunc and SetFunc. Instead of per-property maps, it keeps whole-object
 * snapshots in _originalBackupEntity and _proposedBackupEntity, made by DeepClone, which
 * round-trips the object through DataContractSerializer in memory. A snapshot is taken lazily by
 * CreateBackupVersionIfNecessary before a tracked write, restored by copying every data property
 * back onto the live object, and cleared by nulling its field. If the object implements
 * INotifyPropertyChanged, its change events mark the wrapper Modified and are forwarded to the
 * EntityGroup.
 */
using FensaFen.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel
{
    /// <summary>
    /// Wrapper class which wraps any POCO (Plain Old CLR Object) designated as an Entity.
    /// </summary>
    [DataContract]
    public class PocoEntityWrapper : EntityWrapper
    {
        public PocoEntityWrapper(object entity)
          : this(entity, true)
        {
        }

        /// <summary>
        /// With trackChanges false, no snapshot is taken and no change events are subscribed, so
        /// edits made directly on the object do not mark the wrapper Modified.
        /// </summary>
        internal PocoEntityWrapper(object entity, bool trackChanges)
          : base(entity)
        {
          if (trackChanges)
          {
              // Taking the snapshot here makes the original version reflect the object's state at
              // wrap time.
              CreateBackupVersionIfNecessary();

              var inpc = entity as INotifyPropertyChanged;
              if (inpc != null)
              {
                  inpc.PropertyChanged += UnderlyingEntityPropertyChanged;
              }
          }
        }

        [OnSerializing]
        internal void OnSerializing(StreamingContext context) {
          SerializationContext currentCtx = FensaFen.EntityModel.SerializationContext.ThreadLocalValue;
            if (currentCtx != null) {
              SerializationContext = new SerializationContext(currentCtx);
            }
            else {
              SerializationContext = null;
            }

            // With no thread-local context, or one still in the Deserializing state, the shared
            // Serializing context is used.
            if (SerializationContext == null ||  SerializationContext.State == SerializationState.Deserializing) {
              SerializationContext = FensaFen.EntityModel.SerializationContext.Serializing;
            }
        }

        [OnSerialized]
        internal void OnSerialized(StreamingContext context) {
              SerializationContext = null;
        }

        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context) {
              this.SerializationContext = FensaFen.EntityModel.SerializationContext.Deserializing;
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context) {
          this.SerializationContext = null;
        }

        /// <summary>
        /// Only the original snapshot is a data member. The proposed snapshot is not written out.
        /// </summary>
        [DataMember]
        internal object _originalBackupEntity;

        internal object _proposedBackupEntity;

        [DataMember]
        internal object SerializedEntity
        {
          // The setter runs during deserialization. It installs the entity and then ties its
          // aspect to this wrapper or registers this wrapper in the map.
          get {
            return Entity;
          }
          set
          {
            Entity = value;
            UpdateEntityAspect(Entity, true);
          }
        }

        private PocoEntityWrapper(PocoEntityWrapper wrapper)
          : base(DeepClone(wrapper.Entity))
        {
            // The live entity is deep cloned, but the original snapshot is shared by reference
            // with the source wrapper, and the snapshot gets a separate wrapper of its own.
            UpdateEntityAspect(Entity, true);
            _originalBackupEntity = wrapper._originalBackupEntity;
            UpdateEntityAspect(_originalBackupEntity, false);
            EntityState = wrapper.EntityState;
            EntitySetName = wrapper.EntitySetName;
        }

        // Wrap any entities not yet wrapped. This is necessary because some entity data types 
        // may not be attached to wrappers yet
        internal void UpdateEntityAspect(object entity, bool useThisWrapper)
        {
            var iea = entity as IHasEntityAspect;
            // Only an IHasEntityAspect object with no aspect gets one. Otherwise, when
            // useThisWrapper is set, this wrapper is registered in the wrapper map instead.
            if (iea != null && iea.EntityAspect == null) {
                if (useThisWrapper) {
                    iea.EntityAspect = new EntityAspect(this);
                } else {
                    iea.EntityAspect = new EntityAspect(EntityWrapper.Wrap(entity));
                }
            } else if (useThisWrapper) {
                EntityWrapper.AddWrapperToMap(this);
            }
        }

        private void UnderlyingEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Unchanged moves to Modified. Added, Deleted and Modified states stay as they
            // are.
            if (EntityStateFns.IsUnchanged(EntityState))
            {
                EntityState = EntityState.Modified;
            }

            // A property-specific event is raised only when the name matches a data property. The
            // entity-change event is raised for every notification.
            var pInfo = EntityGroup.DataProperties[e.PropertyName];
            if (pInfo != null)
            {
                var newValue = pInfo.GetValue(Entity);
                EntityGroup.OnEntityPropertyChanged(new EntityPropertyChangedEventArgs(this, pInfo, newValue));
            }

            EntityGroup.OnEntityChanged(new EntityChangedEventArgs(this, EntityAction.Change));
        }

        protected override bool AreEqual(EntityWrapper sourceWrapper, IEnumerable<DataEntityProperty> properties)
        {
            // A null source or a null wrapped entity is never equal. With both present, an empty
            // property list yields true.
            if (sourceWrapper == null) return false;
            var sourceEntity = sourceWrapper.Entity;
            if (sourceEntity == null) return false;

            return
                properties.All(
                  p => Object.Equals(p.GetFunc.Invoke(this.Entity), p.GetFunc.Invoke(sourceEntity)));
        }

        protected override void ReplaceAllCore(EntityWrapper sourceWrapper, bool copy)
        {
            // The one special thing here is that after copying we need to check the 
            // if current copy was in the backup. 
            CopyValues(sourceWrapper.Entity, Entity);
            // When the source has no original backup, the values just copied become the original;
            // otherwise the source's original backup is taken.
            var originalBackupEntity = ((PocoEntityWrapper)sourceWrapper)._originalBackupEntity;
            if (originalBackupEntity == null)
            {
                // Passing this with copy true makes a deep-cloned snapshot of the values just
                // copied onto the live object.
                ReplaceOriginalCore(this, true);
            }
            else
            {
                // Without copy, the source's original snapshot object is shared rather than
                // cloned.
                _originalBackupEntity = copy ? DeepClone(originalBackupEntity) : originalBackupEntity;
            }
            // The proposed snapshot is always taken by reference, whatever copy is.
            _proposedBackupEntity = ((PocoEntityWrapper)sourceWrapper)._proposedBackupEntity;
        }

        protected override void ReplaceOriginalCore(EntityWrapper sourceWrapper, bool copy) {
            if (copy) {
                _originalBackupEntity = DeepClone(sourceWrapper.Entity);
            } else {
                // Without copy, the source's live object itself becomes the snapshot, so later
                // edits to it show up as original values.
                _originalBackupEntity = sourceWrapper.Entity;
            }
        }

        protected override void ReplaceCurrentOnLoadCore(EntityWrapper sourceWrapper) {
            CopyValues(sourceWrapper.Entity, Entity);
            // Values are copied onto this wrapper's own object, while the loaded object becomes
            // the original snapshot without being cloned.
            _originalBackupEntity = sourceWrapper.Entity;
        }

        // Currently only used internally because otherwise its purpose seems confusing.
        protected internal void CreateBackupVersionIfNecessary() {
            // At most one snapshot exists per version. Later calls do nothing until
            // ClearBackupVersion nulls it, and the Original version never gets one here.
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
                // The snapshot is copied onto the live object but kept afterwards, so restoring
                // again gives the same values.
                CopyValues(_originalBackupEntity, Entity);
            } else {
                CopyValues(_proposedBackupEntity, Entity);
            }
        }

        protected internal override EntityWrapper CloneCore() {
            var wrapper = new PocoEntityWrapper(this);
            return wrapper;
        }

        private void CopyValues(Object sourceEntity, Object destEntity)
        {
            DataEntityPropertyCollection dataProperties = EntityGroup.DataProperties;
            // Only data properties are copied, and they are written through SetFunc, so no change
            // tracking or backup is triggered.
            foreach (var dataProperty in dataProperties)
            {
                dataProperty.SetFunc.Invoke(destEntity, dataProperty.GetFunc.Invoke(sourceEntity));
            }
        }

        private static object DeepClone(object obj) {
            // Null yields null. Otherwise, the type must be serializable by
            // DataContractSerializer, and the result is an independent object graph.
            if (obj == null) return null;
            object result = null;
            var serializer = new DataContractSerializer(obj.GetType());
            using (MemoryStream stream = new MemoryStream()) {
                serializer.WriteObject(stream, obj);
                stream.Position = 0;
                result = serializer.ReadObject(stream) ;
            }
            return result;
        }

        protected internal override void SetValueWithChangeTracking(DataEntityProperty property, object newValue)
        {
            // The snapshot is taken before the write, so it holds the pre-change values.
            if (EntityGroup.ChangeTrackingEnabled)  CreateBackupVersionIfNecessary();

            property.SetFunc.Invoke(Entity, newValue);
        }

        protected internal override void SetValueRaw(DataEntityProperty property, object newValue)
        {
            property.SetFunc.Invoke(Entity, newValue);
        }

        protected internal override object GetValueRaw(DataEntityProperty property, EntityVersion version)
        {
            // The version is ignored, and the live object is always read.
            return property.GetFunc.Invoke(this.Entity);
        }

        protected internal override object GetValue(EntityProperty property) {
            return property.GetValue(Entity);
        }

        protected internal override object GetValue(DataEntityProperty property, EntityVersion version) {
            // Current and Proposed read the live object. Original and Default read the original
            // snapshot.
            if (version == EntityVersion.Current || version == EntityVersion.Proposed) {
                return property.GetValue(Entity);
            } else {
                return property.GetValue(_originalBackupEntity);
            }
        }

        protected internal override void SetValue(EntityProperty property, object value) {
            property.SetValue(Entity, value);
        }

    }
}
