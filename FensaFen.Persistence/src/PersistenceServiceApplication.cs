using System;

using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>Class for handling Persistence Server events in a centralized manner</summary>
  /// <remarks>You can derive from this class for your own implementation or you can use the Global.asax file,
  /// depending upon what you are going to do with your application. If you derive from this class, the persistence server will use your version
  /// rather than the implementation provided by this class.</remarks>

  public class PersistenceServiceApplication {

    private static PersistenceServiceApplication msInstance;

    /// <summary>Cached static instance of the application</summary>
    public static PersistenceServiceApplication Instance {
      get {
        if(msInstance == null) {
          // The lock is taken on the Type object, which any other code locking the same type also
          // shares.
          lock(typeof(PersistenceServiceApplication)) {
            // The first type found in the probed assemblies that derives from this class is used.
            // When none is found, the base class with its empty handlers is used instead.
            var app = ReflectionFns.GetInstanceImplementing<PersistenceServiceApplication>
              (FensaFenConfig.Instance.ProbeAssemblyNames);
            if(app != null) {
              msInstance = app;
              return msInstance;
            }
            // We purposefully do not treat this type load failure as a more serious one because it makes the code less usable, so
            // we just ignore it and create the base one.
            msInstance = new PersistenceServiceApplication();
          }
        }
        return msInstance;
      }
    }

    /// <summary>Called once the Service has been created and initialized.</summary>
    /// <param name="sender"> Sender of this event; always a <see
    /// cref="PersistenceServiceApplication" /> singleton </param>
    /// <param name="e">
    /// A <see cref="ServiceStartupEventArgs" /> that contains the event data.
    /// </param>
    public virtual void OnServiceStartup(object sender, ServiceStartupEventArgs e) {
    }

    /// <summary>Called just before the Service is shutdown.</summary>
    /// <param name="sender"> Sender of this event; always a <see
    /// cref="PersistenceServiceApplication" /> singleton </param>
    /// <param name="e"><see cref="EventArgs" /> object that contains the event data</param>
    public virtual void OnServiceShutdown(object sender, EventArgs e) {
    }
  }
}
