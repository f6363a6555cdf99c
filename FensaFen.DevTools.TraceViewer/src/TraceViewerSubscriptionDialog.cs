using System;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.Core;

namespace FensaFen.DevTools.TraceViewer {
  /// <summary>
  /// Asks for the URL of a remote trace publisher to subscribe to; it starts with the default
  /// publisher URL for the subscriber's protocol. An empty URL subscribes to the local publisher.
  /// </summary>
  public class TraceViewerSubscriptionDialog : Form {

    public TraceViewerSubscriptionDialog(string pProtocol) {
      Text = "Subscribe to Trace Publisher";
      ClientSize = new Size(420, 90);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      var label = new Label { Text = "Publisher URL:", Location = new Point(8, 12), AutoSize = true };
      mUrlTextBox = new TextBox { Location = new Point(100, 8), Width = 310 };
      mUrlTextBox.Text = String.Format("{0}://localhost:{1}/{2}", pProtocol, TracePublisher.DefaultPort, TracePublisher.DefaultServiceName);
      var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(254, 52) };
      var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(335, 52) };
      Controls.AddRange(new Control[] { label, mUrlTextBox, okButton, cancelButton });
      AcceptButton = okButton;
      CancelButton = cancelButton;
    }

    /// <summary>The URL entered.</summary>
    public string URL {
      get { return mUrlTextBox.Text.Trim(); }
      set { mUrlTextBox.Text = value; }
    }

    private TextBox mUrlTextBox;
  }
}
