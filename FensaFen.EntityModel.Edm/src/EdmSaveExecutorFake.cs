/*
 * Applies a save batch to an in-memory backing store's EntityManager instead of a real data
 * source. Save records its arguments and the concurrency strategy in fields, then, holding a lock
 * on the backing store, picks the entity groups whose type resolves to the requested data source
 * key and passes them through ProcessSaves, ProcessManyToMany and PostProcessManyToMany in that
 * order. ProcessSaves routes each entity by state to a handler that adds a clone, merges modified
 * values, removes deleted entities or only looks up unchanged ones. Temp ids of store-generated
 * keys are mapped to final values after all groups are done. Save must set the fields before any
 * processing method runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Common;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.EntityModel.Edm;
using FensaFen.EntityModel.Edm.Resources;
using FensaFen.EntityModel.Query;
namespace FensaFen.EntityModel.Edm
{
    /// <summary>
    /// Entity save executor for the fake (in-memory) entity server.
    /// </summary>
    [ExportMetadata("IsFake", true)]
    [DefaultExport(typeof(IEdmSaveExecutor))]
    public class EdmSaveExecutorFake : IEdmSaveExecutor
    {
        private EntityServerFakeBackingStore.Local _backingStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="EdmSaveExecutorFake"/> class.
        /// </summary>
        public EdmSaveExecutorFake() { }

        /// <summary>
        /// Saves the changes.  Implements <see cref="IEdmSaveExecutor"/>.
        /// </summary>
        /// <param name="dataSourceResolver">The <see cref="DataSourceResolver"/>.</param>
        /// <param name="dsKey">The ds key.</param>
        /// <param name="workState">State of the work.</param>
        public void Save(DataSourceResolver dataSourceResolver, IDataSourceKey dsKey, SaveWorkState workState)
        {
            _dataSourceResolver = dataSourceResolver;
            _dsKey = dsKey;
            _workState = workState;
            // Fetched before the lock; it is used only for ServerCallback properties in
            // SetConcurrencyValue.
            _concurrencyStrategy = _dataSourceResolver.GetConcurrencyStrategy(dsKey);

            // The lock is taken on the store object itself, as EdmQueryExecutorFake's ExecuteCore
            // does, and the assignment also keeps it in _backingStore for the rest of the call.
            lock (_backingStore = (EntityServerFakeBackingStore.Local)_dataSourceResolver.CompositionContext.GetFakeBackingStore(false)) {
                _entityManager = _backingStore.EntityManager;

                // Metadata for the requested DSs
                var groupsByType = _workState.EntityWrappersGroupedByType
                    .Where(g => _dataSourceResolver.GetDataSourceKey(g.Key) == _dsKey)
                    .ToList();

                // Process each entity and save to the DS
                var entitiesWithManyToMany = ProcessSaves(groupsByType);
                // Runs after every group is saved, so both ends of a link can be found in the
                // store's manager; FindEntity throws if either end is absent.
                ProcessManyToMany(entitiesWithManyToMany);

                // Only entities whose change map was non-empty are reported.
                PostProcessManyToMany(entitiesWithManyToMany);
            }
        }
        #region Processing

        /// <summary>
        /// Returns the store-side instances produced by the handlers, but only those that carry a
        /// non-empty many-to-many change map.
        /// </summary>
        private List<IEntity> ProcessSaves(IEnumerable<IGrouping<Type, EntityAspect>> groupsByType)
        {
            var entitiesWithManyToMany = new List<IEntity>();
            var newObjects = new List<Tuple<IEntity, EntityMetadata>>();

            foreach (var group in groupsByType) {
                var type = group.Key;
                var metadata = EntityMetadataStore.Instance.GetEntityMetadata(type, true);

                // Snapshot of each key property's flag, in KeyProperties order, so the finally
                // block can restore them by position.
                var currentAutoIncrementValues = metadata.KeyProperties.Select(p => p.IsAutoIncrementing).ToList();
                try {
                    // Temporarily turn off the auto increment so there is no writeback
                    metadata.KeyProperties.ForEach(p => p.IsAutoIncrementing = false);

                    foreach (EntityAspect aspect in group) {
                        var entity = (IEntity)aspect.Entity;

                        // Must run before ProcessEntity because it reads the key value while it
                        // still holds the temp id.
                        MarkStoreGeneratedId(entity, metadata);
                        var e = ProcessEntity(entity, metadata);

                        // If we have mapped this entity to many-to-many memos ensure
                        // the runtime instance remembers after the FindEntity call
                        if (entity.EntityAspect.ManyToManyChangeMap != null &&
                            !entity.EntityAspect.ManyToManyChangeMap.IsEmpty()) {
                            // The map is copied onto the store-side instance so that
                            // ProcessManyToMany can read it from the instances in this list.
                            e.EntityAspect.ManyToManyChangeMap = entity.EntityAspect.ManyToManyChangeMap;
                            entitiesWithManyToMany.Add(e);
                        }

                    }
                }
                finally {
                    // Restore the auto-increment state
                    metadata.KeyProperties.Zip(
                        currentAutoIncrementValues,
                        (p, b) => { p.IsAutoIncrementing = b; return true; })
                        .ToList();
                }

            }

            // Values are only updated if the value is a temp id
            UpdateIdMapWithStoreGeneratedIds();

            return entitiesWithManyToMany;
        }

        /// <summary>
        /// Modified is checked first, then Added, then Deleted; any other state falls through to
        /// HandleUnchanged, which still requires the entity to exist in the store.
        /// </summary>
        private IEntity ProcessEntity(IEntity entity, EntityMetadata metadata)
        {
            var entityState = entity.EntityAspect.EntityState;

            if (entityState.IsModified()) {
                return HandleModified(entity, metadata);
            } else if (entityState.IsAdded()) {
                return HandleAdded(entity, metadata);
            } else if (entityState.IsDeleted()) {
                return HandleDeleted(entity, metadata);
            }

            return HandleUnchanged(entity, metadata);
        }

        private void ProcessManyToMany(List<IEntity> entities)
        {
            // Each applied link is stored in reversed order and both orders are checked, so a link
            // recorded on both sides is applied once. Example: A's map holds B and B's map holds
            // A; handling A stores (B, A), so when B is handled its tuple (B, A) is found and
            // skipped.
            var memosHandled = new HashSet<Tuple<IEntity,IEntity>>();
            foreach (var entity in entities) {
               var entityInCache = (IEntity) _entityManager.FindEntity(entity.EntityAspect.EntityKey);
               foreach (var kvp in entity.EntityAspect.ManyToManyChangeMap) {
                   var pName = kvp.Key;
                   var entityRef = GetEntityReference(entityInCache, pName);
                   var map = kvp.Value;
                   foreach (var memo in map.ToList()) {
                       var baseEntity = (IEntity) memo.Entity;
                       // Throws if the memo's entity has no counterpart in the store.
                       var refFoundEntity = FindEntity(baseEntity);

                       var memoTuple = Tuple.Create(entity, baseEntity);
                       var memoTupleReversed = Tuple.Create(baseEntity, entity);

                       if (memosHandled.Contains(memoTuple)
                           || memosHandled.Contains(memoTupleReversed)) {
                           continue;
                       }

                       memosHandled.Add(memoTupleReversed);
                       
                       // Both calls pass false as their second argument; WasAdded decides whether
                       // the link is made or removed.
                       if (memo.WasAdded) {
                           entityRef.AddEntity(refFoundEntity, false);
                       } else {
                           entityRef.RemoveEntity(refFoundEntity, false);
                       }
                   }
                }
            }
        }
        #endregion

        #region IEntity Handlers

        /// <summary>
        /// A clone is added so that the store's manager holds its own instance; AcceptChanges
        /// leaves it Unchanged there, and the key keeps the incoming value because auto-increment
        /// is off during ProcessSaves.
        /// </summary>
        private IEntity HandleAdded(IEntity entity, EntityMetadata metadata)
        {
            var cloned = (IEntity)entity.EntityAspect.CloneCore().Entity;
            _entityManager.AddEntity(cloned);
            cloned.EntityAspect.AcceptChanges();
            return cloned;
        }

        /// <summary>
        /// New concurrency values are set on the incoming entity before its changes are accepted
        /// and copied, so the store's instance receives them.
        /// </summary>
        private IEntity HandleModified(IEntity entity, EntityMetadata metadata)
        {
            var foundEntity = FindEntity(entity);

            // Set the concurrency values
            metadata.ConcurrencyProperties.ForEach(p => SetConcurrencyValue(entity, p));

            // Force the OriginalValues to be the CurrentValues when saving
            entity.EntityAspect.AcceptChanges();
            // Replace currents when loading
            foundEntity.EntityAspect
                .ReplaceCurrentOnLoad(entity.EntityAspect);

            return foundEntity;
        }

        // No server update necessary so just returns the found entity
        private IEntity HandleUnchanged(IEntity entity, EntityMetadata metadata)
        {            
            return FindEntity(entity);
        }

        private IEntity HandleDeleted(IEntity entity, EntityMetadata metadata)
        {
            // Throws if the entity is not in the store; otherwise the store's instance is detached
            // from its manager.
            var foundEntity = FindEntity(entity);
            foundEntity.EntityAspect.RemoveFromManager();

            return foundEntity;
        }
        #endregion

        #region Private methods

        private void PostProcessManyToMany(List<IEntity> entities)
        {
          // These keys are added to the shared work state.
          _workState.EntityKeysForManyToManyRelations.AddRange(entities.Select(e => e.EntityAspect.EntityKey));
        }

        /// <summary>
        /// Every caller in this class uses the default, so a missing entity always raises the
        /// exception.
        /// </summary>
        private IEntity FindEntity(IEntity entity, bool mustFind = true)
        {
            var foundEntity = (IEntity)_entityManager.FindEntity(entity.EntityAspect.EntityKey, true);
            if (foundEntity == null && mustFind) {
                throw new InvalidOperationException("Unable to locate entity within the 'Fake' entity server: "
                                                    + entity.EntityAspect.EntityKey);
            }
            return foundEntity;
        }

        private EntityReferenceBase GetEntityReference(IEntity entity, string propertyName)
        {
            // First throws if no navigation property has the given name.
            var navProp = entity.EntityAspect.EntityGroup.EntityMetadata.NavigationProperties
                .First(np => np.Name == propertyName);

            return navProp.GetEntityReference(entity);
        }

        /// <summary>
        /// Maps each saved entity that holds a temp id to the UniqueId built from its first key
        /// property; filled by MarkStoreGeneratedId, read by UpdateIdMapWithStoreGeneratedIds, and
        /// not cleared in this class.
        /// </summary>
        private Dictionary<IEntity, UniqueId> _storeGeneratedIdMap = new Dictionary<IEntity, UniqueId>();

        private void MarkStoreGeneratedId(IEntity entity, EntityMetadata metadata)
        {
            if (!metadata.HasStoreGeneratedId) {
                return;
            }
            // Only the first key property is considered, even for composite keys.
            var key = metadata.KeyProperties.First();
            var value = new UniqueId(key, key.GetValue(entity));
            // Dictionary.Add throws if the same entity instance is marked twice.
            if (_workState.TempIds.Contains(value)) {
                _storeGeneratedIdMap.Add(entity, value);
            }
        }

        private void UpdateIdMapWithStoreGeneratedIds()
        {
            foreach (var kvp in _storeGeneratedIdMap) {
                var entity = kvp.Key;
                var tempUniqueId = kvp.Value;
                var key = tempUniqueId.Property; // This is the key property

                // Reads the key value from the incoming entity after processing and records it as
                // the final id for that temp id, overwriting any earlier entry.
                var value = key.GetValue(entity);
                _workState.TempIdMap[tempUniqueId] = value;
            }
        }

        /// <summary>
        /// Sets the updated concurrency value.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="property">The concurrency property.</param>
        private void SetConcurrencyValue(IEntity entity, DataEntityProperty property)
        {
            entity.EntityAspect.GetValueRaw(property, EntityVersion.Original); // Causes the value to be loaded if not yet loaded

            // A strategy value not listed here leaves the property untouched.
            switch (property.ConcurrencyStrategy) {
                case ConcurrencyStrategy.None:
                    break;
                case ConcurrencyStrategy.AutoDateTime:
                    // Uses local time, not UTC.
                    entity.EntityAspect.SetValueRaw(property, DateTime.Now);
                    break;
                case ConcurrencyStrategy.AutoGuid:
                    entity.EntityAspect.SetValueRaw(property, Guid.NewGuid());
                    break;
                case ConcurrencyStrategy.AutoIncrement:
                    var value = entity.EntityAspect.GetValueRaw(property);
                    // Null or DBNull becomes a boxed int 1 whatever the property type.
                    if (value == null || value == DBNull.Value) {
                        value = 1; // Starting value, otherwise next
                    } else {
                        // Example: an Int16 value of 5 becomes Int64 6, then is converted back to
                        // Int16 6; ChangeType throws OverflowException if the result no longer
                        // fits the original type.
                        value = Convert.ChangeType(Convert.ToInt64(value) + 1, value.GetType());
                    }
                    entity.EntityAspect.SetValueRaw(property, value);
                    break;
                case ConcurrencyStrategy.ServerCallback:
                    try {
                        // Errors are traced with the strategy's type name and rethrown, so the
                        // whole save fails.
                        _concurrencyStrategy.SetNewConcurrencyValue(property, entity);
                    }
                    catch (Exception e) {
                        TraceFns.WriteLine(string.Format("Error in probed concurrency setter {0}: {1}",
                            _concurrencyStrategy.GetType().Name, e.Message));
                        throw;
                    }
                    break;
                case ConcurrencyStrategy.Client:
                    // Do not need to do anything; value is already set
                    break;
            }
        }
        #endregion

        #region Fields

        private EntityManager _entityManager;
        private DataSourceResolver _dataSourceResolver;
        private IDataSourceKey _dsKey;
        private SaveWorkState _workState;
        private IConcurrencyStrategy _concurrencyStrategy;
        #endregion
    }
}
