using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Transactions;
using FensaFen.Util;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Provides options that can be used by the <c>PersistenceManager.SaveChanges</c> methods.
	/// </summary>
	/// <remarks>
	/// <para>A new <see cref="SaveOptions"/> object is created for each <c>PersistenceManager.SaveChanges</c> call, so modifications to a <see cref="SaveOptions"/> 
	/// instance by a <see cref="PersistenceManager"/> do not carry over to subsequent <c>PersistenceManager.SaveChange</c> calls. If you want to
	/// specify save options, create a new <see cref="SaveOptions"/> and pass that to the <c>PersistenceManager.SaveChanges</c> method you are using.</para>
	/// </remarks>
	[Serializable]
	public class SaveOptions
	{
		#region Properties

		/// <summary>
		/// Gets or sets a value that indicates whether save operations are transactional.
		/// </summary>
		public bool IsTransactional
		{
			get => isTransactional;
			set => isTransactional = value;
		}
		
		/// <summary>
		/// Gets or sets the transactional settings for this save operation.
		/// </summary>
		public TransactionSettings TransactionSettings
		{
			get => transactionSettings;
			set => transactionSettings = value;
		}

		/// <summary>
		/// Gets or sets the persistence order for save operations. The array order gives the save order, where
		/// the first <see cref="Entity"/> type is the first type saved, the second array <see cref="Entity"/> type is the second type saved, and so
		/// forth.
		/// </summary>
		/// <remarks>
		/// The default persistence order is set based on related entities.
		/// </remarks>
		public IList<Type> PersistenceOrder
		{
			get => OrderedEntityTypes.AsReadOnly();
			set
			{
				UpdatePersistenceOrder(value);
				automaticPersistenceOrder = value == null;
			}
		}

		/// <summary>
		/// Gets or sets the batch size to be submitted to the PersistenceManager pUpdate method.
		/// Setting this value to 0 or 1 results in all updates being submitted in a single batch.
		/// Negative values are treated as 0.
		/// </summary>
		public int UpdateBatchSize
		{
			get => updateBatchSize;
			set => updateBatchSize = Math.Max(0, value);
		}

		/// <summary>
		/// Gets or sets a value that indicates whether a <see cref="PersistenceManagerSaveException"/> will be thrown 
		/// whenever an error is encountered during a database save.
		/// </summary>
		/// <remarks>
		/// Default is <see cref="ThrowExceptionRule.Always"/>.
		/// </remarks>
		public ThrowExceptionRule ThrowExceptionOnSaveFailure
		{
			get => throwException;
			set => throwException = value;
		}

		/// <summary>
		/// Gets or sets a value indicating whether the saved entities should have their temporary keys replaced with
		/// the generated permanent keys. Also fixes up NonDataMemberAttribute-marked foreign key references.
		/// </summary>
		/// <remarks>
		/// This property affects those entities that participate in the current save operation. 
		/// Setting this property may break the referential integrity of the <see cref="PersistenceManager"/>. Setting this property to
		/// <c>FixupTempIds.All</c> is not recommended.<br/>
		/// Primary key values can change during a save, either as a result of temporary ids getting replaced with permanent ids, or as a
		/// result of server-side processing. This can change the effective hash code value of the entities containing the primary keys (see
		/// remarks below on using primary keys as dictionary indexes). In such a case if the dictionary is set to fix-up its index keys via
		/// the <see cref="HashKeyChanging"/> event then the dictionary will contain a brand new index key after this method returns. Any
		/// stored references to what was the index key before will be stale.<br/><br/>
		/// 
		/// <b>Warning!</b><br/>
		/// Using primary keys within entities as index keys in a dictionary (or a set) is tricky business. The keys must be
		/// immutable. If a PK value were to mutate, the hashcode value of the containing entity would also change, which would
		/// effectively orphan the entity from the dictionary. When an entity is saved in a transactional save operation, its
		/// temporary (negative) key value is replaced with a permanent (positive) key value. Thus, using DataTable primary keys
		/// as dictionary or set indices is not recommended. Only use them if you are absolutely sure
		/// that this save option is turned off. Alternatively, develop your own index keys, e.g. as Guids.
		/// 
		/// <para><seealso cref="HashKeyChanging"/> for the event used to fix dictionary keys that might have changed.</para></remarks>
		
		public FixupTempIds FixupTempIds
		{
			get => mFixupTempIds;
			set => mFixupTempIds = value;
		}

		/// <summary>
		/// Get or set types that should not be re-fetched from the database post 
		/// a save operation. These types are only post-save re-fetched to allow the entities'
		/// concurrency columns to get updated.
		/// </summary>
		public IList<Type> ExcludeFromPostSaveRefetch
		{
			get => TypesExcludedFromPostSaveRefetch;
			set => SetTypesExcludedFromPostSaveRefetch(value);
		}

		private List<Type> OrderedEntityTypes
		{
			get
			{
				if (orderedEntityTypes == null)
				{
					orderedEntityTypes = new List<Type>();
				}
				return orderedEntityTypes;
			}
		}

		private List<Type> TypesExcludedFromPostSaveRefetch
		{
			get
			{
				if (typesExcludedFromPostSaveRefetch == null)
				{
					typesExcludedFromPostSaveRefetch = new List<Type>();
				}
				return typesExcludedFromPostSaveRefetch;
			}
		}

		#endregion
		#region Private Fields

		private bool isTransactional = true;
		private TransactionSettings transactionSettings = TransactionSettings.Default;
		private int updateBatchSize = 1;
		private ThrowExceptionRule throwException = ThrowExceptionRule.Always;
		private List<Type> orderedEntityTypes;
		private bool automaticPersistenceOrder = true;
		private List<string> orderedTableNames = new List<string>();
		private FixupTempIds mFixupTempIds;
		List<Type> typesExcludedFromPostSaveRefetch;

		#endregion
		#region Constructor / Factory

		/// <summary>
		/// Creates a <see cref="SaveOptions"/> instance.
		/// </summary>
		public SaveOptions() {}
		
		/// <summary>
		/// Creates a deep copy of the supplied instance.
		/// </summary>
		/// <param name="pSaveOptions"></param>
		public SaveOptions(SaveOptions pSaveOptions)
		{
			IsTransactional = pSaveOptions.IsTransactional;
			UpdatePersistenceOrder(pSaveOptions.PersistenceOrder);
			automaticPersistenceOrder = pSaveOptions.automaticPersistenceOrder;
			UpdateBatchSize = pSaveOptions.UpdateBatchSize;
			ThrowExceptionOnSaveFailure = pSaveOptions.ThrowExceptionOnSaveFailure;
			transactionSettings = pSaveOptions.TransactionSettings;
			mFixupTempIds = pSaveOptions.FixupTempIds;
			SetTypesExcludedFromPostSaveRefetch(pSaveOptions.ExcludeFromPostSaveRefetch);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Sets the save order.
		/// </summary>
		/// <param name="pEntityTypes">Entities in the order they are to be saved.</param>
		/// <remarks>
		/// This method does not accept a <see cref="DataSet"/> or an array of <see cref="DataTable"/> objects, since those wouldn't
		/// carry any namespace information. To supply a save order to this object, explicitly declare what <see cref="Entity"/>
		/// types are involved in the save:
		/// <code>
		/// // set the save order for a single SaveChanges() call
		/// PersistenceManager.SaveChanges(new TransactionSetting(EntityState.Deleted), 
		///   new SaveOptions().SetPersistenceOrder(new Type[] {typeof(Customer), typeof(Order)}));
		/// 
		/// // set the default save order to be used for every save starting with the next one
		/// mPersistenceManager.DefaultSaveOptions.SetPersistenceOrder(new Type[] {typeof(Customer), typeof(Order)});
		/// mPersistenceManager.SaveChanges();
		/// </code>
		/// </remarks>
		public void SetPersistenceOrder(params Type[] pEntityTypes)
		{
			PersistenceOrder = pEntityTypes;
		}

		/// <summary>
		/// Gets ordering information for all table names. Available for use by custom methods getting space in the
		/// database. This only works when <see cref="PersistenceOrder">PersistenceOrder</see> is set.
		/// </summary>
		public IList<string> GetOrderedTableNames()
		{
			return orderedTableNames.AsReadOnly();
		}

		/// <summary>
		/// Gets the order of persistence. Called when <see cref="PersistenceOrder">PersistenceOrder</see> is not set.
		/// </summary>
		/// <param name="pManager">Persistence manager to query on.</param>
		public IList<Type> GetDefaultPersistenceOrder(PersistenceManager pManager)
		{
			return EntityRelationsTopoSort.Sort(EntityRelation.GetEntityRelations());
		}

		#endregion

		#region Internal methods

		internal void ResolveTableNames(PersistenceManager pManager, DataSet pDataSet)
		{
			// Add unknown tables to persistence order if using autoPersistenceOrder.
			if (OrderedEntityTypes.Count == 0 || automaticPersistenceOrder)
			{
				// Collect entity types not in OrderedEntityTypes
				var unportedTypes = new List<Type>();
				foreach (EntityTable table in pDataSet.Tables)
				{
					if (!OrderedEntityTypes.Contains(table.RowType))
					{
						unportedTypes.Add(table.RowType);
					}
				}

				// Insert unported types in front of OrderedEntityTypes
				if (unportedTypes.Count > 0)
				{
					unportedTypes.AddRange(OrderedEntityTypes);
					bool mayHaveRepeatsExcluded;
					IList<Type> orderedTypes = EntityRelationsTopoSort.Sort(EntityRelation.GetEntityRelations(unportedTypes), out mayHaveRepeatsExcluded);
					OrderedEntityTypes.Clear();
					OrderedEntityTypes.AddRange(orderedTypes);
				}
			}

			// Add corresponding table names for ordered entities.
			orderedTableNames = new List<string>();
			foreach (Type type in OrderedEntityTypes)
			{
				string tableName = EntityTable.GetTableName(type);
				if (pDataSet.Tables.Contains(tableName))
				{
					orderedTableNames.Add(tableName);
				}
			}
		}

		#endregion

		#region Private methods

		private void UpdatePersistenceOrder(IList<Type> pTypes)
		{
			OrderedEntityTypes.Clear();
			if (pTypes != null)
			{
				OrderedEntityTypes.AddRange(pTypes);
			}
			orderedTableNames = new List<string>();
		}

		private void SetTypesExcludedFromPostSaveRefetch(IList<Type> pTypes)
		{
			TypesExcludedFromPostSaveRefetch.Clear();
			TypesExcludedFromPostSaveRefetch.AddRange(pTypes);
		}

		#endregion
	}
}
