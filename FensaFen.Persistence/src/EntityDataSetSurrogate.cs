using System;
using System.Data;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Security.Permissions;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.Persistence {
  /// <summary>
  /// Serializes an EntityDataSet in a platform independent manner.
  /// </summary>
  /// <remarks>
  /// Surrogate class for DataSet in order to serialize in a platform independent manner; convert between byte array containing binary serialized DataTables and DataTables containing Entities.
  /// </remarks>
  [Serializable]
  public class EntityDataSetSurrogate : ISerializable {
    /// <summary>
    /// Constructor from the EntityDataSet.
    /// </summary>
    /// <param name="pEntityDataSet"></param>
    public EntityDataSetSurrogate(DataSet pEntityDataSet) {
      // Kept by reference, so later changes to the DataSet show up in what GetObjectData writes.
      this.mEntityDataSet = pEntityDataSet;
    }
    // Custom de-serialization constructor

    /// <summary>
    /// Constructor for Serialization API.
    /// </summary>
    /// <param name="pInfo">Serialization Info.</param>
    /// <param name="pContext">Streaming Context (unused).</param>
    protected EntityDataSetSurrogate(SerializationInfo pInfo, StreamingContext pContext) {
      //get serialized dynamic types
      List<EntityTypeInfo> entityTypeInfoList = (List<EntityTypeInfo>)pInfo.GetValue("TypeInfoList", typeof(List<EntityTypeInfo>));
      //construct (as necessary) and move into appdomain
      DynamicEntityTypeBuilder.CreateTypes(entityTypeInfoList);

      //Get DataTables from byte[] data stream
      ArrayList tables = (ArrayList)EntityDataSetSurrogate.FromBytes((byte[])pInfo.GetValue("Tables", typeof(byte[])));

      //get array of surrogates from byte[], convert back into DataTables, from there transpose back to EntityTables.
      mEntityDataSet = FromSurrogates(tables);

      //Set exception object into DataSet's Extended Properties
      Exception lException = (Exception)pInfo.GetValue("Exception", typeof(Exception));
      // Stored under the Exception type object as key, the same key GetObjectData reads, so the
      // value round-trips.
      mEntityDataSet.ExtendedProperties[typeof(Exception)] = lException;
    }

    /// <summary>
    /// Serialization API.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
    public virtual void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      // The indexer returns null when no exception was stored, so null is serialized and restored
      // as null.
      Exception entityDataSetException = (Exception)mEntityDataSet.ExtendedProperties[typeof(Exception)];
      //get Tables as array of surrogates
      ArrayList surrogates = EntityDataSetSurrogate.ToSurrogates(mEntityDataSet);
      //Serialize to a byte[] the array, which provides platform independence
      byte[] serializedGrid = EntityDataSetSurrogate.ToBytes(surrogates);
      //create collection of dynamic type info
      List<EntityTypeInfo> entityTypeInfoList = new List<EntityTypeInfo>();
      // Every table must be an EntityTable; any other DataTable makes this foreach cast throw
      // InvalidCastException.
      foreach (EntityTable table in mEntityDataSet.Tables) {
        // Only dynamically built row types need their type info sent, because the receiving side
        // must rebuild those types before it can deserialize the table bytes.
        if (typeof(DynamicEntity).IsAssignableFrom(table.RowType)) {
          EntityTypeInfo entityTypeInfo = EntityTypeInfo.GetByType(table.RowType);
          entityTypeInfoList.Add(entityTypeInfo);
        }
      }
      //store data in the Serialized Info
      pInfo.AddValue("Tables", serializedGrid);
      pInfo.AddValue("Exception", entityDataSetException);
      // These keys must match the names the deserialization constructor reads.
      pInfo.AddValue("TypeInfoList", entityTypeInfoList);
    }

    /// <summary>
    /// Returns the EntityDataSet.
    /// </summary>
    public DataSet ToEntityDataSet() { return this.mEntityDataSet; }


    /// <summary>
    /// Tables are added in their stored order, so table order survives a round trip.
    /// </summary>
    private static DataSet FromSurrogates(ArrayList pTables) {
      DataSet entityDataSet = new DataSet();
      foreach (object obj in pTables) {
        DataTableSurrogate surrogate = (DataTableSurrogate)obj;
        DataTable table = surrogate.ConvertToDataTable();
        entityDataSet.Tables.Add(table);
      }
      return entityDataSet;
    }
    private static ArrayList ToSurrogates(DataSet pEntityDataSet) {
      //convert EntityTables to DataTableWrappers and then to Surrogates
      ArrayList surrogates = new ArrayList();
      foreach (EntityTable table in pEntityDataSet.Tables) {
        surrogates.Add(new DataTableSurrogate(table));
      }
      return surrogates;
    }
    private static byte[] ToBytes(Object pObject) {
      //Binary serialization is platform independent for the serialization API itself.
      IFormatter formatter = new BinaryFormatter();
      using (MemoryStream stream = new MemoryStream()) {
        //serialize the object into a byte[]
        formatter.Serialize(stream, pObject);
        return stream.GetBuffer();
      }
    }
    private static Object FromBytes(byte[] pBytes) {
      IFormatter formatter = new BinaryFormatter();
      // Every type in the stream must be loadable here, which is why the constructor creates the
      // dynamic types before calling this.
      using (MemoryStream stream = new MemoryStream(pBytes)) {
        return formatter.Deserialize(stream);
      }
    }

    /// <summary>
    /// The formatter does not write this field directly; GetObjectData writes its contents as the
    /// Tables, Exception and TypeInfoList entries instead.
    /// </summary>
    [NonSerialized()]
    private DataSet mEntityDataSet;
  }
}
