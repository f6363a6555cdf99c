/*
 * Creates a session bundle's ServerSessionInfo on first request and returns the same instance
 * afterwards.
 */
using FensaFen.EntityModel;

namespace FensaFen.EntityModel.Edm {
  public static class SessionBundleExtensions {

    public static ServerSessionInfo GetServerSessionInfo(this SessionBundle sessionBundle) {

      // Locking on the bundle stops two threads from each creating and storing their own instance.
      lock (sessionBundle) {
        var serverSessionInfo = (ServerSessionInfo)sessionBundle.ServerSessionInfo;

        if (serverSessionInfo == null) {
          serverSessionInfo = new ServerSessionInfo();
          sessionBundle.ServerSessionInfo = serverSessionInfo;
        }
        return serverSessionInfo;
      }

    }

  }

}
