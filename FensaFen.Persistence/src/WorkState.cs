/*
 * Collects the entities produced for one entity type during an AsyncWorkState operation and
 * returns them as a typed array or, in WorkState<T>, as the live EntityList<T>. A snapshot taken
 * at construction lets Reset restore the list, and list-changed events stay off until
 * WorkState<T>.ReturnEntities enables them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FensaFen.Persistence;
using FensaFen.Util;

namespace FensaFen.Persistence
{
	internal class WorkState : AsyncWorkState
	{
		protected Type mEntityType;
		protected IList mEntities;
		private IList mBackupEntities;
		private Boolean mShouldRemoveDuplicates;
		private PersistenceManager.IEntityFinder mEntityFinder;

		#region Protected Properties
		/// <summary>
		/// The base type has no list events to control, so it reads false and ignores writes;
		/// WorkState&lt;T&gt; forwards both to its EntityList.
		/// </summary>
		protected virtual Boolean RaiseListChangedEvents
		{
			get { return false; }
			set { return; }
		}
		#endregion Protected Properties
	
		#region Public Properties
		public Type EntityType { get { return mEntityType; } }
		public Boolean ShouldRemoveDuplicates
		{
			get { return mShouldRemoveDuplicates; }
			set { mShouldRemoveDuplicates = value; }
		}
		public PersistenceManager.IEntityFinder EntityFinder
		{
			get { return mEntityFinder; }
			set { mEntityFinder = value; }
		}
		#endregion Public Properties

		#region Constructors
		public WorkState(Type pEntityType) : 
			this(pEntityType, null, 0, new ArrayList()) { }
		public WorkState(Type pEntityType, Object pAsyncToken) : 
			this(pEntityType, pAsyncToken, 0, new ArrayList()) { }
		public WorkState(Type pEntityType, Object pAsyncToken, Int32 pTimerInterval) : 
			this(pEntityType, pAsyncToken, pTimerInterval, new ArrayList()) { }			
		protected WorkState(Type pEntityType, Object pAsyncToken, 
			Int32 pTimerInterval, IList pEntities) : 
			base(pAsyncToken, pTimerInterval)
		{
			mEntityType = pEntityType;
			mEntities = pEntities;
			// Must stay after mEntities is assigned: in WorkState<T> this virtual call reaches
			// EntityList, which would be null while mEntities is still unset.
			this.RaiseListChangedEvents = false;
			mBackupEntities = new ArrayList(pEntities);
		}
		#endregion Constructors

		#region Public methods
		public virtual IList ReturnEntities()
		{
			return GetEntityArray();
		}
		public void Reset()
		{
			// The constructors shown all start from an empty list, so this normally empties it;
			// events are switched off again so a reused state stays quiet.
			RestoreBackupEntities();
			RaiseListChangedEvents = false;
		}

		public void Add(Object pEntity)
		{
			mEntities.Add(pEntity);
		}

		public void AddRange(ICollection pListToAdd)
		{
			if (pListToAdd == null || pListToAdd.Count == 0) return;
			// An ArrayList takes the whole range at once; other lists, such as EntityList<T>,
			// receive items one by one through their own Add.
			if (mEntities is ArrayList)
			{
				(mEntities as ArrayList).AddRange(pListToAdd);
			}
			else
			{
				foreach (Object o in pListToAdd)
				{
					mEntities.Add(o);
				}
			}
		}

		/// <summary>
		/// Returns the first entity, or the null entity of <c>EntityType</c> if there is none.
		/// </summary>
		public Entity GetFirst(PersistenceManager pPm)
		{
			if (mEntities.Count > 0)
			{
				return ((Entity)(mEntities[0]));
			}
			return pPm.GetNullEntity(EntityType);
		}

		/// <summary>
		/// Get the entity list as an array.
		/// </summary>
		public Entity[] GetEntityArray()
		{
			// The result's runtime element type is EntityType: two Customer items give a
			// Customer[2] seen as Entity[], and an empty list gives a zero-length array of that
			// type.
			return (mEntities.Count == 0) ? 
				(Entity[])(Array.CreateInstance(EntityType, 0)) :
				(Entity[])(AsArrayList().ToArray(EntityType));
		}

		/// <summary>
		/// Get the entity list as an <see cref="EntityList{T}"/>.
		/// </summary>
		public EntityList<T> ReturnEntities<T>() where T : Entity
		{
			// The cast holds only when the virtual ReturnEntities yields the list itself, as
			// WorkState<T> does; the base version returns an array.
			return (EntityList<T>)ReturnEntities();
		}

		#endregion Public methods

		#region Private methods
		private ArrayList AsArrayList()
		{
			return (mEntities is ArrayList) ? (ArrayList)mEntities : ArrayList.Adapter(mEntities);
		}
		private void RestoreBackupEntities()
		{
			mEntities.Clear();
			AddRange(mBackupEntities);
		}

		// Removes duplicate entities from the list.
		public void RemoveDuplicates()
		{
			if(mEntities.Count > 1)
			{
				// Rebuilds the list from a Set of its items, so equal entries collapse to one and
				// the new order is the Set's enumeration order.
				Set dupSet = new Set(mEntities);
				mEntities.Clear();
				foreach (Object val in dupSet)
				{
					mEntities.Add(val);
				}
			}
		}

		#endregion Private methods
	}

	internal class WorkState<T> : WorkState
		where T : Entity
	{
		#region Properties
		public EntityList<T> EntityList
		{
			get { return mEntities as EntityList<T>; }
		}
		protected override Boolean RaiseListChangedEvents
		{
			get { return EntityList.RaiseListChangedEvents; }
			set { EntityList.RaiseListChangedEvents = value; }
		}
		#endregion Properties

		#region Constructors
		public WorkState() : this(null) { }
		public WorkState(Object pAsyncToken) : this(pAsyncToken, 0) { }
		public WorkState(Object pAsyncToken, Int32 pTimerInterval) :
			base(typeof(T), pAsyncToken, pTimerInterval, new EntityList<T>()) { }
		#endregion Constructors

		#region Public methods
		public override IList ReturnEntities()
		{
			// Turns list events back on before handing the live list to the caller.
			RaiseListChangedEvents = true;
			return mEntities;
		}
		#endregion Public methods
	}
}
