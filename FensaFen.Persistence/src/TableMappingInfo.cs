using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Provides data table mapping for an object persisted using a <see cref="Persistence.PersistenceManager"/>.
	/// Provides a wrapper over a <c>DataTableMapping</c> object, specifies concurrency column name, and provides
	/// parameter sync directions for stored proc calls.
	/// </summary>
	[Serializable]
	public class TableMappingInfo : ISerializable
	{
		#region Properties
		/// <summary>
		/// Gets or sets the actual table mapping object.
		/// </summary>
		public DataTableMapping TableMapping
		{
			get => mTableMapping;
			set => mTableMapping = value;
		}

		/// <summary>
		/// Gets the <see cref="DataColumnMappingCollection"/> from the contained <see cref="DataTableMapping"/> object.
		/// </summary>
		public DataColumnMappingCollection ColumnMappings => mTableMapping.ColumnMappings;

		/// <summary>
		/// For remote GetById operations only.  Gets or sets the name of the database column that will returned in
		/// the <see cref="DataColumnCollection"/>.
		/// </summary>
		/// <remarks>
		/// Should be used to specify the name of the column that will be returned by the GetById stored procedure.
		/// </remarks>
		public string ConcurrencyColumnName
		{
			get => mConcurrencyColumnName;
			set => mConcurrencyColumnName = value;
		}

		/// <summary>
		/// Gets or sets the schema initialization mode for an entity table.
		/// </summary>
		public SchemaInitializationMode SchemaInitializationMode
		{
			get => mSchemaInitializationMode;
			set => mSchemaInitializationMode = value;
		}

		/// <summary>
		/// Gets a dictionary keyed by column name (data source column) to entity property name.
		/// </summary>
		public Dictionary<string, string> ColumnInsertMap => mInsertMap;

		/// <summary>
		/// Gets a dictionary keyed by column name (data source column) to entity property name.
		/// </summary>
		public Dictionary<string, string> ColumnUpdateMap => mUpdateMap;

		#endregion

		#region Private Fields
		private DataTableMapping mTableMapping;
		private SchemaInitializationMode mSchemaInitializationMode;
		private string mConcurrencyColumnName = string.Empty;
		private Dictionary<string, string> mInsertMap = new Dictionary<string, string>();
		private Dictionary<string, string> mUpdateMap = new Dictionary<string, string>();
		#endregion

		#region Constructor / factory

		/// <summary>
		/// Creates a <see cref="TableMappingInfo"/> instance.
		/// </summary>
		public TableMappingInfo()
		{
			// "Table" is the default source table name that ADO.NET data adapters give the first
			// result set.
			mTableMapping = new DataTableMapping("Table", "Table");
		}

		/// <summary>
		/// Creates a <see cref="TableMappingInfo"/> instance for a given entity table.
		/// </summary>
		/// <param name="pTable">Entity table we are generating (it's RowType) is used to set the name of the DataTableMapping.</param>
		public TableMappingInfo(EntityTable pTable)
		{
			// Maps the adapter's default "Table" result onto the entity table's own name.
			mTableMapping = new DataTableMapping("Table", pTable.TableName);
		}

		/// <summary>
		/// Makes a copy of a <see cref="TableMappingInfo"/> instance.
		/// </summary>
		/// <param name="pTableMappingInfo">The instance to copy.</param>
		public TableMappingInfo(TableMappingInfo pTableMappingInfo)
		{
			// The mapping is cloned so that column mapping edits on the copy do not reach the
			// original. Both maps get new dictionaries, and their string entries can be shared.
			mTableMapping = (DataTableMapping)((ICloneable)pTableMappingInfo.mTableMapping).Clone();
			ConcurrencyColumnName = pTableMappingInfo.ConcurrencyColumnName;
			SchemaInitializationMode = pTableMappingInfo.SchemaInitializationMode;
			mInsertMap = new Dictionary<string, string>(pTableMappingInfo.ColumnInsertMap);
			mUpdateMap = new Dictionary<string, string>(pTableMappingInfo.ColumnUpdateMap);
		}

		/// <summary>
		/// Initializes a <see cref="TableMappingInfo"/> instance for
		/// deserialization.
		/// </summary>
		/// <param name="pInfo">A <c>SerializationInfo</c> instance.</param>
		/// <param name="pContext">A <c>StreamingContext</c> instance.</param>
		protected TableMappingInfo(SerializationInfo pInfo, StreamingContext pContext)
		{
			mSchemaInitializationMode = (SchemaInitializationMode)pInfo.GetValue("mSchemaInitializationMode", typeof(SchemaInitializationMode));
			mConcurrencyColumnName = pInfo.GetString("mConcurrencyColumnName");
			mInsertMap = (Dictionary<string, string>)pInfo.GetValue("mInsertMap", typeof(Dictionary<string, string>));
			mUpdateMap = (Dictionary<string, string>)pInfo.GetValue("mUpdateMap", typeof(Dictionary<string, string>));

			// The DataTableMapping travels as the flat string list written under "mapping" and is
			// rebuilt here.
			SerializableDataTableMapping tm = (SerializableDataTableMapping)pInfo.GetValue("mapping", typeof(SerializableDataTableMapping));
			mTableMapping = tm.ToDataTableMapping();
		}

		#endregion
		#region ISerializable Members

		/// <summary>
		/// Implements the <see cref="FensaFen.Persistence.TableMappingInfo" />  
		/// <see cref="System.Runtime.Serialization.ISerializable.GetObjectData" /> method.
		/// </summary>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(SerializationInfo pInfo, StreamingContext pContext)
		{
			// Key names must match those read in the deserialization constructor. The order of
			// AddValue calls does not matter because values are read by name.
			pInfo.AddValue("mSchemaInitializationMode", mSchemaInitializationMode);
			pInfo.AddValue("mConcurrencyColumnName", mConcurrencyColumnName);
			pInfo.AddValue("mUpdateMap", mUpdateMap);
			pInfo.AddValue("mInsertMap", mInsertMap);

			SerializableDataTableMapping dtm = new SerializableDataTableMapping(mTableMapping);
			pInfo.AddValue("mapping", dtm);
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Creates a copy of the current <see cref="TableMappingInfo"/> instance.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone()
		{
			return new TableMappingInfo(this);
		}
		#endregion

		/// <summary>
		/// Serializable form of a DataTableMapping that holds only table and column names.
		/// </summary>
		[Serializable]
		private class SerializableDataTableMapping
		{
			List<string> mList;

			public SerializableDataTableMapping(DataTableMapping pTableMapping)
			{
				// Layout is SourceTable, DataSetTable, then SourceColumn/DataSetColumn pairs. For
				// example, two column mappings give 6 entries.
				mList = new List<string>();
				mList.Add(pTableMapping.SourceTable);
				mList.Add(pTableMapping.DataSetTable);

				foreach (DataColumnMapping colMapping in pTableMapping.ColumnMappings)
				{
					mList.Add(colMapping.SourceColumn);
					mList.Add(colMapping.DataSetColumn);
				}
			}

			public DataTableMapping ToDataTableMapping()
			{
				DataTableMapping mapping = new DataTableMapping();
				mapping.SourceTable = mList[0];
				mapping.DataSetTable = mList[1];

				// Pairs start at index 2. The constructor only adds entries two at a time, so the
				// count is even and i + 1 stays in range.
				int i = 2;
				DataColumnMappingCollection coll = mapping.ColumnMappings;

				while (i < mList.Count)
				{
					coll.Add(mList[i], mList[i + 1]);
					i += 2;
				}

				return mapping;
			}
		}
	}
}
