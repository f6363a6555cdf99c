// Stand-in for the customer's Garvinex SQL instrumentation: each object records what the persistence server
// sets on it and writes one log4net debug line when disposed.
using System;
using System.Reflection;
using log4net;

namespace Garvinex.Server.SessionManagement {
  /// <summary>Instrumentation of one fetch.</summary>
  public class FetchInstrumentation : IDisposable {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly Type mEntityType;

    public FetchInstrumentation(Type pEntityType) {
      mEntityType = pEntityType;
    }

    public bool IsTransaction { get; set; }
    public string SqlStatement { get; set; }
    public string ErrorMessage { get; set; }
    public int Rows { get; set; }

    public void Dispose() {
      Log.DebugFormat("Fetch {0}: {1} rows, transaction={2} | {3}{4}", mEntityType, Rows, IsTransaction, SqlStatement,
        ErrorMessage == null ? "" : " | ERROR: " + ErrorMessage);
    }
  }
}

namespace Garvinex.Server.SessionManagement.ThreadManagement {
  /// <summary>Instrumentation of the save of one table.</summary>
  public class SaveInstrumentation : IDisposable {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly string mTableName;

    public SaveInstrumentation(string pTableName) {
      mTableName = pTableName;
    }

    public string InsertStatement { get; set; }
    public string UpdateStatement { get; set; }
    public string DeleteStatement { get; set; }
    public string ErrorMessage { get; set; }
    public bool IsTransaction { get; set; }
    public int RowsInserted { get; set; }
    public int RowsUpdated { get; set; }
    public int RowsDeleted { get; set; }

    public void Dispose() {
      Log.DebugFormat("Save {0}: {1} inserted, {2} updated, {3} deleted, transaction={4}{5}", mTableName, RowsInserted, RowsUpdated,
        RowsDeleted, IsTransaction, ErrorMessage == null ? "" : " | ERROR: " + ErrorMessage);
    }
  }

  /// <summary>Instrumentation of one server method call.</summary>
  public class RpcInstrumentation : IDisposable {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly string mName;

    public RpcInstrumentation(string pTypeName, string pMethodName, object[] pArgs) {
      mName = pTypeName + "." + pMethodName;
    }

    public void Dispose() {
      Log.DebugFormat("RPC {0}", mName);
    }
  }

  /// <summary>The persistence call a session is serving.</summary>
  public class PersistenceCall {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly string mName;
    private readonly DateTime mStart = DateTime.Now;

    public PersistenceCall(Type pEntityType, Type pCallerType, string pOperation) {
      mName = pOperation + (pEntityType == null ? "" : " " + pEntityType.FullName);
    }

    public string ErrorMessage { get; set; }

    internal void End() {
      Log.DebugFormat("{0} took {1:0} ms{2}", mName, (DateTime.Now - mStart).TotalMilliseconds,
        ErrorMessage == null ? "" : " | ERROR: " + ErrorMessage);
    }
  }
}
