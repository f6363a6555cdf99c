/*
 * Starts the viewer: it asks the local TracePublisher for its publisher URL and runs a
 * TraceViewerForm subscribed to that URL.
 */
using System;
using System.Windows.Forms;

using FensaFen.Core;

namespace FensaFen.DevTools.TraceViewer {
  public class TraceViewer {

    /// <summary>
    /// Main entry point.
    /// </summary>
    [STAThread]
    static void Main(string[] pArgs) {
      String url = TracePublisher.LocalInstance.GetPublisherUrl(null);
      Application.Run(new TraceViewerForm(url));
    }
  }
}
