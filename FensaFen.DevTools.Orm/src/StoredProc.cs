/*
 * Reads stored procedure metadata through OLE DB schema rowsets. GetStoredProcs lists the
 * procedures, then queries each one's parameters, restricted by catalog, schema and name. The
 * results are stored in private fields of StoredProc and SPParameter. Small helpers read the
 * column values, and GetObject and GetString turn DBNull into null. An exception while reading one
 * procedure is traced and that procedure is left out, so the returned list can be shorter than the
 * rowset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public class StoredProc {

    private string mCatalogName;
    private string mSchemaName;
    private string mProcedureName;
    private string mDescription;
    private List<SPParameter> mSPParameters = new List<SPParameter>();

    private StoredProc() {
    }

    /// <summary>
    /// An array of four nulls applies no restriction, so procedures in every catalog and schema are
    /// listed. A null schema table yields an empty list.
    /// </summary>
    public static IList<StoredProc> GetStoredProcs(OleDbConnection pOleConn) {
      DataTable lProcTable = pOleConn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, new object[4]);
      List<StoredProc> lStoredProcs = new List<StoredProc>();
      if (lProcTable != null) {
        foreach (DataRow lProcRow in lProcTable.Rows) {
          try {
            StoredProc lStoredProc = new StoredProc();
            lStoredProc.mCatalogName = GetString(lProcRow, "PROCEDURE_CATALOG");
            lStoredProc.mSchemaName = GetString(lProcRow, "PROCEDURE_SCHEMA");
            lStoredProc.mProcedureName = GetString(lProcRow, "PROCEDURE_NAME");
            lStoredProc.mDescription = GetString(lProcRow, "DESCRIPTION");
            GetParameterInfo(lStoredProc, pOleConn);
            lStoredProcs.Add(lStoredProc);
          } catch (Exception e) {
            TraceFns.WriteLine(e.Message);
            // Continue to the next stored proc.
          }
        }
      }
      return lStoredProcs;
    }

    private static void GetParameterInfo(StoredProc pProc, OleDbConnection pOleConn) {
      // The null fourth restriction returns every parameter of the procedure.
      object[] lRestrictions = { pProc.mCatalogName, pProc.mSchemaName, pProc.mProcedureName, null };
      DataTable lParamTable = pOleConn.GetOleDbSchemaTable(
        OleDbSchemaGuid.Procedure_Parameters, lRestrictions);
      if (lParamTable != null) {
        foreach (DataRow lParamRow in lParamTable.Rows) {
          SPParameter lSPParameter = new SPParameter();
          lSPParameter.mParameterName = GetString(lParamRow, "PARAMETER_NAME");
          lSPParameter.mDataType = GetInt(lParamRow, "DATA_TYPE");
          lSPParameter.mCharacterMaximumLength = GetObject(lParamRow, "CHARACTER_MAXIMUM_LENGTH");
          lSPParameter.mIsNullable = GetBool(lParamRow, "IS_NULLABLE");
          lSPParameter.mOrdinalPosition = GetInt(lParamRow, "ORDINAL_POSITION");
          lSPParameter.mParameterType = GetObject(lParamRow, "PARAMETER_TYPE");
          lSPParameter.mParameterDefault = GetString(lParamRow, "PARAMETER_DEFAULT");
          lSPParameter.mParameterHasdefault = GetBool(lParamRow, "PARAMETER_HASDEFAULT");
          pProc.mSPParameters.Add(lSPParameter);
        }
      }
    }

    private static object GetObject(DataRow pRow, string pColumn) {
      return ConvertIfDBNull(pRow[pColumn]);
    }

    /// <summary>
    /// Converts any numeric type; DBNull throws InvalidCastException, which drops
    /// the whole procedure in GetStoredProcs.
    /// </summary>
    private static int GetInt(DataRow pRow, string pColumn) {
      return Convert.ToInt32(pRow[pColumn]);
    }

    /// <summary>
    /// The cast throws InvalidCastException when the column holds a non-string value.
    /// </summary>
    private static string GetString(DataRow pRow, string pColumn) {
      return (string)ConvertIfDBNull(pRow[pColumn]);
    }

    /// <summary>
    /// Unlike the other helpers, this does no DBNull conversion. A DBNull value fails the cast and
    /// drops the procedure.
    /// </summary>
    private static bool GetBool(DataRow pRow, string pColumn) {
      return (bool)pRow[pColumn];
    }

    private static object ConvertIfDBNull(object pObject) {
      if (pObject == DBNull.Value) return null;
      return pObject;
    }

  }

  /// <summary>
  /// The fields are filled only by StoredProc.GetParameterInfo. The parameter type and maximum
  /// length are kept as object, because they may be null.
  /// </summary>
  public class SPParameter {

    internal string mParameterName;
    internal int mOrdinalPosition;
    internal object mParameterType;
    internal bool mParameterHasdefault;
    internal string mParameterDefault;
    internal bool mIsNullable;
    internal int mDataType;
    internal object mCharacterMaximumLength;
    internal SPParameter() {
    }

  }
}
