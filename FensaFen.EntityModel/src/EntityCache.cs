using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;


namespace FensaFen.EntityModel {
    /// <summary>
    /// An EntityCache represents a detached cache of EntityGroups that can be attached to an
    /// EntityManager. 
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.NameSpace2009V1, Name = "EC")]
    public class EntityCache {

        /// <summary>
        /// Constructor
        /// </summary>
        public EntityCache() {
            EntityGroups = new EntityGroupCollection(this);
        }

        /// <summary>
        /// Clone constructor
        /// </summary>
        /// <param name="entityCache"></param>
        public EntityCache(EntityCache entityCache)
            : this() {
            // Each group is cloned into the new cache, so the groups of the copy are separate from
            // those of the source.
            entityCache.EntityGroups.ForEach(g => {
                EntityGroups.Add(g.Clone());
            });
            // A copy is always detached, even if the source cache belongs to an EntityManager.
            this.EntityManager = null;
        }

        internal EntityGroupCollection EntityGroups { get; set; }


        /// <summary>
        /// AcceptChanges marks all entity changes as saved.
        /// </summary>
        public void AcceptChanges() {
            EntityGroups.ForEach(t => t.AcceptChanges());
        }

        /// <summary>
        /// RejectChanges "undoes" all pending changes.
        /// </summary>
        public void RejectChanges() {
            EntityGroups.ForEach(t => t.RejectChanges());
        }

        /// <summary>
        /// HasChanges returns true if there are any entities with pending changes.
        /// </summary>
        /// <returns></returns>
        public bool HasChanges() {
            return EntityGroups.Any(t => t.HasChanges());
        }

        /// <summary>
        /// Returns a copy of this EntityCache.
        /// </summary>
        /// <returns></returns>
        public EntityCache Clone() {
            return new EntityCache(this);
        }

        /// <summary>
        /// Clear the contents of this EntityCache.
        /// </summary>
        public void Clear() {
            EntityGroups.Clear();
        }

        /// <summary>
        /// The EntityManager associated with this cache, if any.
        /// </summary>
        public EntityManager EntityManager { get; internal set; }

    }

}
