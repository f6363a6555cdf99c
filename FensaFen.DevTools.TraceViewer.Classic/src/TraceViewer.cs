using System;
using System.Windows.Forms;

using FensaFen.Util;
using FensaFen.UI.WinForms.PlatformControls;

namespace FensaFen.DevTools.TraceViewer {

  /// <summary>
  /// Main window start screen for the Trace Viewer application.
  /// </summary>
  public class TraceViewer {

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] pArgs) {
      // Only a single argument equal to "-WCF", ignoring case, forces WCF; any other argument
      // count or value falls back to the configured communications technology.
      var ct = (pArgs.Length == 1 && pArgs[0].ToUpper() == "-WCF") ? CommunicationsTechnology.WCF : FensaFenConfig.Instance.Remoting.CommunicationsTechnology;
      // The form receives the publisher URL for the chosen technology, so the viewer listens where
      // that technology publishes trace messages.
      Application.Run(new TraceViewerForm(TracePublisher.CreateInstance(ct).GetPublisherUrl()));
    }

  }
}
