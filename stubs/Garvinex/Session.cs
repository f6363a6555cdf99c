// Stand-in for the customer's Garvinex.Server.SessionManagement.Session: server sessions keyed by the
// persistence session id, holding the subscriber company chosen for the session, and the instrumentation
// objects the persistence server opens around each fetch, save and RPC call.
using System;
using System.Collections.Generic;
using Garvinex.Server.SessionManagement.ThreadManagement;

namespace Garvinex.Server.SessionManagement {
  /// <summary>
  /// One persistence call of a session. Disposing it ends the call.
  /// </summary>
  public class Session : IDisposable {
    private static readonly Dictionary<Guid, Session> msSessions = new Dictionary<Guid, Session>();

    private Session(Guid pSessionId) {
      SessionId = pSessionId;
    }

    /// <summary>The session for the given session id; created empty on first use.</summary>
    public static Session GetSession(Guid pSessionId) {
      lock (msSessions) {
        Session session;
        if (!msSessions.TryGetValue(pSessionId, out session)) {
          session = new Session(pSessionId);
          msSessions.Add(pSessionId, session);
        }
        return session;
      }
    }

    /// <summary>The session for the given session id, with the call it is taken for.</summary>
    public static Session GetSession(Guid pSessionId, Type pEntityType, Type pCallerType, string pOperation) {
      var session = GetSession(pSessionId);
      session.CurrentPersistenceCall = new PersistenceCall(pEntityType, pCallerType, pOperation);
      return session;
    }

    /// <summary>Sets the subscriber company that later calls of the session are scoped to.</summary>
    public static void SetSubscriberCompanyId(Guid pSessionId, Guid pSubscriberCompanyId) {
      GetSession(pSessionId).SubscriberCompanyId = pSubscriberCompanyId;
    }

    public Guid SessionId { get; private set; }
    public Guid SubscriberCompanyId { get; private set; }
    public Guid SubscriberId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>The call in progress on this session.</summary>
    public PersistenceCall CurrentPersistenceCall { get; private set; }

    public FetchInstrumentation GetFetchInstrumentation(Type pEntityType) {
      return new FetchInstrumentation(pEntityType);
    }

    public SaveInstrumentation GetSaveInstrumentation(string pTableName) {
      return new SaveInstrumentation(pTableName);
    }

    public RpcInstrumentation GetRpcInstrumentation(string pTypeName, string pMethodName, object[] pArgs) {
      if (CurrentPersistenceCall == null) {
        CurrentPersistenceCall = new PersistenceCall(null, null, pTypeName + "." + pMethodName);
      }
      return new RpcInstrumentation(pTypeName, pMethodName, pArgs);
    }

    public void Dispose() {
      if (CurrentPersistenceCall != null) {
        CurrentPersistenceCall.End();
        CurrentPersistenceCall = null;
      }
    }
  }
}
