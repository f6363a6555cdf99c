// Stand-in for the customer's Garvinex.Server.SessionManagement.DB.Common: LogComment writes the comment
// through log4net instead of the customer's comment table.
using System;
using System.Reflection;
using log4net;

namespace Garvinex.Server.SessionManagement.DB {
  public static class Common {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public static void LogComment(Guid pSubscriberCompanyId, Guid pAssignmentId, Guid pUserId, string pComment, bool pIsNote,
      Guid? pProcessTypeId, int? pNoteNbr, bool? pIsManual) {
      Log.InfoFormat("Comment company={0} assignment={1} user={2} note={3} processType={4} noteNbr={5} manual={6}: {7}",
        pSubscriberCompanyId, pAssignmentId, pUserId, pIsNote, pProcessTypeId, pNoteNbr, pIsManual, pComment);
    }
  }
}
