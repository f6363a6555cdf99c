/*
 * Tracks change state for plain entity objects by keeping whole copies of the entity rather than
 * per-property values. Before the first tracked write, CreateBackupVersionIfNecessary deep-clones
 * the live entity into an original or proposed backup, depending on the aspect's EntityVersion.
 * The value getters then choose between the live entity and these backups, and restore or replace
 * operations copy data property values between them. Entities that raise PropertyChanged mark the
 * aspect modified and forward change events to the entity group. Deep cloning and serialization
 * both use DataContractSerializer, and the serialization callbacks set the aspect's
 * SerializationContext around each pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.EntityModel.Validation;

namespace FensaFen.EntityModel
{
    [DataContract]
    internal class PocoEntityAspect : EntityAspect
    {
        /// <summary>
        /// Change tracking is on by default.
        /// </summary>
        internal PocoEntityAspect(object entity)
            : this(entity, true) { }

        internal PocoEntityAspect(object entity, bool trackChanges)
            : base(entity)
        {

            // Without tracking no backup is taken and PropertyChanged is not subscribed, so edits
            // reported through that event do not mark this aspect modified.
            if (trackChanges)
            {
                CreateBackupVersionIfNecessary();
                var pe = entity as INotifyPropertyChanged;
                if (pe != null)
                    pe.PropertyChanged += UnderlyingEntityPropertyChanged;
            }
        }

        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            // Copies the thread's current context if one exists; if none exists, or the copy is in
            // the Deserializing state, the Serializing context is used instead.
            var oldContext = SerializationContext.ThreadLocalValue;
            if (oldContext != null)
            {
                SerializationContext = new SerializationContext(oldContext);
            }
            else
            {
                SerializationContext = null;
            }
            if ((SerializationContext == null) || (SerializationContext.State == SerializationState.Deserializing))
            {
                SerializationContext = SerializationContext.Serializing;
            }
        }

        [OnSerialized]
        internal void OnSerialized(StreamingContext context)
        {
            // OnSerialized and OnDeserialized both reset the context to null once a pass ends.
            SerializationContext = null;
        }

        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            SerializationContext = SerializationContext.Deserializing;
        }

#pragma warning disable 101

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            SerializationContext = null;
        }

        /// <summary>
        /// The entity is the serialized payload; on deserialization the setter reattaches this
        /// aspect to the incoming entity.
        /// </summary>
        [DataMember]
        internal object SerializedEntity
        {
            get { return Entity; }
            set
            {
                Entity = value;
                UpdateEntityAspect(Entity, true);
            }
        }

        /// <summary>
        /// The original backup travels with the aspect; the proposed backup is not a data member
        /// and is null after deserialization.
        /// </summary>
        [DataMember]
        internal object _originalBackupEntity;

        internal object _proposedBackupEntity;

        /// <summary>
        /// Clones the live entity but shares the original backup with the source aspect by
        /// reference; the proposed backup is not carried over.
        /// </summary>
        private PocoEntityAspect(PocoEntityAspect aspect)
            : base(DeepClone(aspect.Entity))
        {
            UpdateEntityAspect(Entity, true);
            this._originalBackupEntity = aspect._originalBackupEntity;
            // The shared backup gets a new aspect of its own if it can hold one and has none yet,
            // not this aspect.
            UpdateEntityAspect(_originalBackupEntity, false);
            SetEntityStateCore(aspect.EntityState);
            EntitySetName = aspect.EntitySetName;
        }

        /// <summary>
        /// An entity implementing IHasPocoEntityAspect with no aspect gets this aspect or a new
        /// tracking aspect. An entity that already has one, does not implement the interface, or is
        /// null goes to the else branch, where this aspect is only registered through
        /// AddAspectToMap when useThisAspect is set.
        /// </summary>
        internal void UpdateEntityAspect(object entity, bool useThisAspect)
        {
            var hasEa = entity as IHasPocoEntityAspect;
            if ((hasEa != null) && (hasEa.EntityAspect == null))
            {
                if (useThisAspect)
                {
                    hasEa.EntityAspect = this;
                }
                else
                {
                    hasEa.EntityAspect = new PocoEntityAspect(entity);
                }
            }
            else
            {
                if (useThisAspect)
                    AddAspectToMap(this);
            }
        }
#pragma warning restore 101

        private void UnderlyingEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only an Unchanged entity is promoted to Modified; other states are left as they are.
            if (EntityStateFns.IsUnchanged(EntityState))
                SetEntityStateCore(EntityState.Modified);
            // A property name that is not a data property skips the property event but still
            // raises the entity changed event.
            DataEntityProperty dp = this.EntityGroup.DataProperties[e.PropertyName];
            if (dp != null)
            {
                object pv = dp.GetValue(Entity);
                this.EntityGroup.OnEntityPropertyChanged(new EntityPropertyChangedEventArgs(this, dp, pv));
            }

            this.EntityGroup.OnEntityChanged(new EntityChangedEventArgs(this, EntityAction.Change));
        }

        protected override bool AreEqual(EntityAspect sourceAspect, IEnumerable<DataEntityProperty> properties)
        {
            // A null source or a source without an entity counts as unequal; an empty property
            // list counts as equal, because All over no items is true.
            if (sourceAspect == null)
                return false;
            var entity = sourceAspect.Entity;
            if (entity == null)
                return false;

            return properties.All(p => object.Equals(p.GetFunc(Entity), p.GetFunc(entity)));
        }

        protected override void ReplaceAllCore(EntityAspect sourceAspect, bool copy)
        {
            // Values are copied into the existing object, so its identity is kept. The source must
            // be a PocoEntityAspect, or the casts below throw.
            CopyValues(sourceAspect.Entity, Entity);
            var sourceOriginal = ((PocoEntityAspect)sourceAspect)._originalBackupEntity;
            if (sourceOriginal == null)
            {
                // With no source original, the original becomes a deep clone of this entity after
                // the copy, so it holds the values just taken from the source.
                ReplaceOriginalCore(this, true);
            }
            else
            {
                _originalBackupEntity = copy ? DeepClone(sourceOriginal) : sourceOriginal;
            }
            // The proposed backup is shared by reference, not cloned.
            _proposedBackupEntity = ((PocoEntityAspect)sourceAspect)._proposedBackupEntity;
        }

        protected override void ReplaceOriginalCore(EntityAspect sourceAspect, bool copy)
        {
            if (copy)
            {
                _originalBackupEntity = DeepClone(sourceAspect.Entity);
            }
            else
            {
                // Without copy the original is the source entity itself, so later edits to that
                // object also change what Original reads.
                _originalBackupEntity = sourceAspect.Entity;
            }
        }

        protected override void ReplaceCurrentOnLoadCore(EntityAspect sourceAspect)
        {
            CopyValues(sourceAspect.Entity, this.Entity);
            // The loaded source entity becomes the original backup by reference, while its values
            // are copied into the live entity.
            _originalBackupEntity = sourceAspect.Entity;
        }

        protected internal void CreateBackupVersionIfNecessary()
        {
            // A backup is taken only once per version, so it keeps the values from before the
            // first write; any other EntityVersion takes no backup.
            if (EntityVersion == EntityVersion.Current)
            {
                if (_originalBackupEntity == null)
                {
                    _originalBackupEntity = DeepClone(this.Entity);
                }
            }
            else if (EntityVersion == EntityVersion.Proposed)
            {
                if (_proposedBackupEntity == null)
                {
                    _proposedBackupEntity = DeepClone(this.Entity);
                }
            }
        }

        protected internal override void ClearBackupVersion(EntityVersion version)
        {
            // Any version other than Original clears the proposed backup.
            if (version == EntityVersion.Original)
            {
                _originalBackupEntity = null;
            }
            else
            {
                _proposedBackupEntity = null;
            }
        }

        protected override void RestoreBackupVersion(EntityVersion version)
        {
            if (version == EntityVersion.Original)
            {
                CopyValues(_originalBackupEntity, this.Entity);
            }
            else
            {
                CopyValues(_proposedBackupEntity, this.Entity);
            }
        }

        public override EntityAspect CloneCore()
        {
            var en = new PocoEntityAspect(this);
            return en;
        }

        private void CopyValues(object sourceEntity, object destEntity)
        {
            // Only data properties are copied, through GetFunc and SetFunc; navigation properties
            // are not touched.
            DataEntityPropertyCollection dpc = this.EntityGroup.DataProperties;
            foreach (DataEntityProperty dep in dpc)
            {
                dep.SetFunc(destEntity, dep.GetFunc(sourceEntity));
            }
        }

        /// <summary>
        /// Round-trips the object through a memory stream with a DataContractSerializer for its
        /// runtime type, which yields a separate object graph of the same type; null returns null.
        /// </summary>
        private static object DeepClone(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            object val = null;

            var serializer = new DataContractSerializer(obj.GetType());

            try
            {
                // A predicate that returns false for every object is installed for the round trip.
                // The finally block clears the thread-local context even if writing or reading
                // throws.
                SerializationContext.SetSerializationPredicate(o => false);
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, obj);
                    ms.Position = 0;
                    val = serializer.ReadObject(ms);
                }
            }
            finally
            {
                SerializationContext.ThreadLocalValue = null;
            }
            return val;
        }

        protected internal override void SetValueWithChangeTracking(DataEntityProperty property, object newValue)
        {
            // The snapshot comes before the write so that the backup holds the prior values; with
            // change tracking disabled no backup is made.
            if (this.EntityGroup.ChangeTrackingEnabled)
                this.CreateBackupVersionIfNecessary();
            property.SetFunc(this.Entity, newValue);
        }

        public override void SetValueRaw(DataEntityProperty property, object newValue)
        {
            // Writes straight to the entity without taking a backup.
            property.SetFunc(this.Entity, newValue);
        }

        public override object GetValueRaw(DataEntityProperty property, EntityVersion version)
        {
            // Default resolves to the aspect's own EntityVersion. In Proposed mode the live entity
            // holds the proposed values and the proposed backup holds the current ones, so Current
            // reads the backup. Example: in Current mode, changing a value from A to B first
            // clones A into the original backup, so Original reads A and Current reads B.
            if (version == EntityVersion.Default)
                version = EntityVersion;
            if (version == EntityVersion.Current)
            {
                if (EntityVersion == EntityVersion.Proposed)
                {
                    return property.GetFunc(_proposedBackupEntity);
                }
                else
                {
                    return property.GetFunc(Entity);
                }
            }
            else if (version == EntityVersion.Proposed)
            {
                return property.GetFunc(Entity);
            }
            else
            {
                // Before any tracked write there is no original backup, so Original falls back to
                // the live entity.
                if (_originalBackupEntity != null)
                {
                    return property.GetFunc(_originalBackupEntity);
                }
                else
                {
                    return property.GetFunc(Entity);
                }
            }
        }

        public override object GetValue(EntityProperty property)
        {
            // Reads the live entity directly, whatever EntityVersion is active.
            return property.GetValue(this.Entity);
        }

        /// <summary>
        /// Picks the source object as GetValueRaw does, but reads current and proposed values
        /// through GetValue and original values through GetFunc.
        /// </summary>
        public override object GetValue(DataEntityProperty property, EntityVersion version)
        {
            if (version == EntityVersion.Default)
                version = EntityVersion;
            if (version == EntityVersion.Current)
            {
                if (EntityVersion == EntityVersion.Proposed)
                {
                    return property.GetValue(_proposedBackupEntity);
                }
                return property.GetValue( Entity);

            }
            
            if (version == EntityVersion.Proposed)
            {
                return property.GetValue(Entity);
            }

            // version == EntityVersion.Original ...
            if (_originalBackupEntity != null)
            {
                return property.GetFunc(_originalBackupEntity);
            }
            
            return property.GetFunc(Entity);
           
        }

        public override void SetValue(EntityProperty property, object value)
        {
            // Writes the live entity with no backup and no version handling.
            property.SetValue(this.Entity, value);
        }
    }


}
