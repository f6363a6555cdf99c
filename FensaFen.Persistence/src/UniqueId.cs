using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;
using FensaFen.Util;

namespace FensaFen.Persistence
{
	/// <summary>
	/// A class used for identifying a unique field within an entity.  Typically this entity
	/// will be a member of a <c>UniqueIdCollection</c> and <c>UniqueIdMap</c>
	/// class in OfflineManager.
	/// </summary>
	/// <remarks>
	/// <list type="bullet">
	///   <item>
	///     <description>Two <see cref="UniqueId" /> objects are equal if <see cref="UniqueId.Value" /> is equal between the two, the <c>EntityType</c> and <c>ColumnName</c> are one in the same.</description>
	///   </item>
	/// </list>
	/// </remarks>
	[Serializable]
	public class UniqueId : IComparable
	{
		#region Properties

		/// <summary>
		/// The <see cref="EntityColumn"/> of an <see cref="Entity"/> class type that has a unique identifier.
		/// </summary>
		public EntityColumn Column => mColumn;

		/// <summary>
		/// The value of a unique identifier.
		/// </summary>
		public object Value => mValue;
		#endregion

		#region Private Fields
		private EntityColumn mColumn;
		private object mValue;
		#endregion

		#region Constructor

		/// <summary>
		/// Create a new instance of <see cref="UniqueId" />.
		/// </summary>
		public UniqueId(EntityColumn pColumn, object pValue)
		{
			mColumn = pColumn;
			mValue = pValue;
		}
		#endregion

		#region Overrides
		/// <summary>
		/// Overrides the <c>Object.Equals(Object)</c> method.
		/// </summary>
		/// <param name="pObject">The second object.</param>
		/// <returns><c>True</c> if the two objects are equal, <c>false</c> otherwise.</returns>
		public override bool Equals(object pObject)
		{
			UniqueId obj = pObject as UniqueId;
	        // Equality requires matching value, column name and entity type; different
	        // EntityColumn instances can still be equal. Value must be non-null because Equals,
	        // GetHashCode and ToString call members on it.
	        return obj != null && (obj.mValue.Equals(mValue) && 
	                                   obj.mColumn.ColumnName.Equals(mColumn.ColumnName) && 
	                                   obj.mColumn.EntityType.Equals(mColumn.EntityType));
		}

		/// <summary>
		/// Overrides the <c>Object.GetHashCode()</c> method.
		/// </summary>
		/// <returns>A hash code.</returns>
		public override int GetHashCode()
		{
			// Built from the same three parts as Equals, which keeps hashing consistent for keys
			// in UniqueIdMap.
			return mValue.GetHashCode() ^ 
			       mColumn.ColumnName.GetHashCode() ^ 
			       mColumn.EntityType.GetHashCode();
		}

		/// <summary>
		/// Returns a string representation of the instance.
		/// </summary>
		/// <returns>The instance as a string.</returns>
		public override string ToString()
		{
			return mColumn.EntityType + "." + mColumn.ColumnName + ", " + mValue.ToString();
		}

		#endregion

		/// <inheritdoc />
		public int CompareTo(object pObject)
		{
			UniqueId uid = pObject as UniqueId;
			if (uid == null)
			{
				return -1;
			}
			// Orders by entity type full name, then column name, then the value's string form.
			// Values therefore sort as text, so 10 comes before 9. Null or non-UniqueId arguments
			// return -1.
			int compare = Column.EntityType.FullName.CompareTo(uid.Column.EntityType.FullName);
			if (compare == 0)
			{
				compare = Column.ColumnName.CompareTo(uid.Column.ColumnName);
				if (compare == 0)
				{
					compare = Value.ToString().CompareTo(uid.Value.ToString());
				}
			}
			return compare;
		}
	}

	/// <summary>
	/// Identifies a collection of <see cref="UniqueId"/> objects
	/// which are <see cref="IList{T}"/> containing <see cref="UniqueId"/> items.
	/// <see cref="UniqueIdCollection"/> is used for serialization of items
	/// from client to server.  The client calculates the top level results of
	/// a query and sends the results to the server via this class.  The server
	/// then uses this information to optimize the query responses back to the client
	/// by only sending new items.
	/// </summary>
	[Serializable]
	public class UniqueIdCollection : List<UniqueId>, ISerializable
	{
		#region Properties
		///<summary>
		/// Whether this <c>UniqueIdCollection</c> contains 
		/// IdentityColumn UniqueIds.
		/// </summary>
		public bool ContainsIdentityIds
		{
			get
			{
				// True if any id belongs to an auto-incrementing column; an empty collection gives
				// false.
				foreach (UniqueId uid in this)
				{
					if (uid.Column.IsAutoIncrementing)
						return true;
				}
				return false;
			}
		}
		#endregion Properties

		#region Constructors
		/// <summary>
		/// Create a new instance of <see cref="UniqueIdCollection" />.
		/// </summary>
		public UniqueIdCollection()
		{
		}

		/// <summary>
		/// Initializes a <see cref="UniqueIdCollection" /> instance for
		/// deserialization.
		/// </summary>
		/// <param name="pInfo">A <c>SerializationInfo</c> instance.</param>
		/// <param name="pContext">A <c>StreamingContext</c> instance.</param>
		protected UniqueIdCollection(SerializationInfo pInfo, StreamingContext pContext)
		{
			// Dynamic entity types are created from the recorded type info before the items, which
			// refer to those types, are taken out.
			DynamicEntityTypeBuilder.CreateTypes((List<EntityTypeInfo>)pInfo.GetValue("typeInfoList", typeof(List<EntityTypeInfo>)));
			var items = (List<UniqueId>)pInfo.GetValue("items", typeof(List<UniqueId>));
			AddRange(items);
		}
		#endregion Constructors

		#region ISerializable Members
		///<summary>
		///Implements the <see cref="FensaFen.Persistence.UniqueIdCollection" />  <see cref="System.Runtime.Serialization.ISerializable.GetObjectData" /> method.
		///</summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		void ISerializable.GetObjectData(SerializationInfo pInfo, StreamingContext pContext)
		{
			// Each entity type is collected once. Only DynamicEntity types get type info written,
			// which lets the receiving side rebuild them before it reads the items.
			var typeInfoList = new Set<Type>();
			foreach (UniqueId uid in this)
			{
				typeInfoList.Add(uid.Column.EntityType);
			}
			List<EntityTypeInfo> typeInfos = new List<EntityTypeInfo>();
			foreach (Type type in typeInfoList)
			{
				if (typeof(DynamicEntity).IsAssignableFrom(type))
				{
					EntityTypeInfo typeInfo = EntityTypeInfo.GetByType(type);
					typeInfos.Add(typeInfo);
				}
			}
			typeInfos.TrimExcess();
			pInfo.AddValue("typeInfoList", typeInfos);

			// serialize items
			var items = new List<UniqueId>(this);
			pInfo.AddValue("items", items);
		}
		#endregion ISerializable Members


		/// <summary>
		///  Add a new collection to the existing collection.
		/// </summary>
		/// <param name="pCollection"></param>
		public void AddRange(UniqueIdCollection pCollection)
		{
			// Plain append, so duplicates already present are kept.
			foreach (var uid in pCollection)
			{
				Add(uid);
			}
		}
	}

	/// <summary>
	/// A dictionary class keyed by <see cref="UniqueId" /> objects.
	/// </summary>
	[Serializable]
	public class UniqueIdMap : Dictionary<UniqueId, Object>
	{
		#region Constructors
		/// <summary>
		/// Create a new instance of <see cref="UniqueIdMap" />.
		/// </summary>
		public UniqueIdMap()
		{
		}

		/// <summary>
		/// Initializes a <see cref="UniqueIdMap" /> instance for
		/// deserialization.
		/// </summary>
		/// <param name="pInfo">A <c>SerializationInfo</c> instance.</param>
		/// <param name="pContext">A <c>StreamingContext</c> instance.</param>
		protected UniqueIdMap(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext)
		{
		}
		#endregion Constructors

		#region Public methods

		/// <summary>
		/// Adds a new dictionary to the existing collection.
		/// </summary>
		/// <param name="pMap"></param>
		public void AddMap(UniqueIdMap pMap)
		{
			if (pMap == null) return;
			foreach (KeyValuePair<UniqueId, Object> kvp in pMap)
			{
				// Dictionary.Add throws on a key that is already present. Overlapping maps
				// therefore fail partway, keeping the entries added before the duplicate.
				Add(kvp.Key, kvp.Value);
			}
		}

		#endregion Public methods

		#region Obsolete methods
		/// <summary>
		/// Use <c>ContainsKey</c> instead.
		/// </summary>
		[Obsolete("Use ContainsKey method instead")]
		public Boolean Contains(UniqueId pKey)
		{
			return ContainsKey(pKey);
		}
		#endregion Obsolete methods
	}
}
