using System;
using System.Data;
using System.Data.SqlTypes;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using System.Transactions;

namespace FensaFen.Persistence.Rdb
{
	/// <summary>
	/// Defines the mapping between an <see cref="EntityTable" /> and a relational database table.
	/// </summary>
  [Serializable]
  public class RdbTableMappingInfo : TableMappingInfo, ISerializable
  {
    #region Construction

    /// <summary>
    /// Construct an instance of a RdbTableMappingInfo. 
    /// </summary>
    public RdbTableMappingInfo()
    {
    }

    /// <summary>
    /// Construct an instance of a RdbTableMappingInfo for the specified table. 
    /// </summary>
    /// <param name="pTable">Table to which this info belongs.</param>
    public RdbTableMappingInfo(EntityTable pTable)
      : base(pTable)
    {
    }

    /// <summary>
    /// Copy constructor 
    /// </summary>
    /// <param name="pTableMappingInfo">Source TableMappingInfo instance</param>
    public RdbTableMappingInfo(RdbTableMappingInfo pTableMappingInfo)
      : base(pTableMappingInfo)
    {
      // The column list string is shared with the source, so both copies read the same names until
      // one is reassigned.
      mSourceOwnerName = pTableMappingInfo.SourceOwnerName;
      mSourceTableName = pTableMappingInfo.SourceTableName;
      mSourceColumnNames = pTableMappingInfo.SourceColumnNames;
    }

    /// <summary>
    /// Helper method to retrieve the TableMappingInfo associated with an <see cref="EntityTable"/>
    /// </summary>
    /// <param name="pTable">The table whose TableMappingInfo is required.</param>
    /// <returns>an instance of <see cref="TableMappingInfo"/>.</returns>
    /// <exception cref="System.InvalidCastException">If the  <see cref="EntityTable.TableMappingInfo"/> property 
    /// cannot be cast to an <see cref="RdbTableMappingInfo" />.</exception>
    public static RdbTableMappingInfo GetFromTable(EntityTable pTable)
    {
      // A base TableMappingInfo or a null mapping both end here as null, so either raises the cast
      // error below.
      RdbTableMappingInfo lInfo = pTable.TableMappingInfo as RdbTableMappingInfo;
      if (lInfo == null)
      {
        throw new InvalidCastException("Unable to manage persistence of '" + pTable.TableName +
                                       "' because of inability to cast object of type 'FensaFen.Persistence.TableMappingInfo' to type 'FensaFen.Persistence.Rdb.RdbTableMappingInfo' ");
      }
      return lInfo;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RdbTableMappingInfo"/> class with the specified serialization info and context.
    /// </summary>
    /// <param name="pInfo">The <see cref="T:System.Runtime.Serialization.SerializationInfo"></see> holding the serialized data.</param>
    /// <param name="pContext">The source of this serialization.</param>
    protected RdbTableMappingInfo(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext)
    {
      // Keys must match the names written in GetObjectData exactly, or deserialization fails on a
      // missing entry.
      mSourceOwnerName = pInfo.GetString("mSourceOwnerName");
      mSourceTableName = pInfo.GetString("mSourceTableName");
      mSourceColumnNames = pInfo.GetString("mSourceColumnNames");
    }

    /// <summary>
    /// For serialization purposes.
    /// </summary>
    /// <param name="pInfo">Serialization info.</param>
    /// <param name="pContext">Streaming context.</param>
    [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext)
    {
      // Base data is written first so the base deserialization constructor finds its entries
      // alongside these.
      base.GetObjectData(pInfo, pContext);
      pInfo.AddValue("mSourceOwnerName", mSourceOwnerName);
      pInfo.AddValue("mSourceTableName", mSourceTableName);
      pInfo.AddValue("mSourceColumnNames", mSourceColumnNames);
    }

    /// <summary>
    /// Copies this <see cref="TableMappingInfo" /> instance.
    /// </summary>
    /// <returns>
    /// A copy of this <see cref="TableMappingInfo" /> instance.
    /// </returns>
    public override object Clone()
    {
      // The copy constructor carries the three source names over on top of whatever the base copy
      // takes.
      return new RdbTableMappingInfo(this);
    }

    #endregion

    #region Derived Class API

    /// <summary>
    /// The name of the owner of the table to be read from this table's database.
    /// </summary>
    public string SourceOwnerName
    {
      get { return mSourceOwnerName; }
      set { mSourceOwnerName = value; }
    }

    /// <summary>
    /// The name of the table to be read from this table's database.
    /// </summary>
    public string SourceTableName
    {
      get { return mSourceTableName; }
      set { mSourceTableName = value; }
    }

    /// <summary>
    /// The (comma-separated) column names to be retrieved from this table's database. The value "*" implies
    /// "load all columns".
    /// </summary>
    public string SourceColumnNames
    {
      get { return mSourceColumnNames; }
      set
      {
        mSourceColumnNames = value;
        // Only the exact string "*" switches the schema to LoadAll; setting any other value
        // afterwards leaves that mode in place.
        if (mSourceColumnNames == "*")
        {
          SchemaInitializationMode = SchemaInitializationMode.LoadAll;
        }
      }
    }

    #endregion

    private string mSourceOwnerName;
    private string mSourceTableName;
    private string mSourceColumnNames;

  }
}
