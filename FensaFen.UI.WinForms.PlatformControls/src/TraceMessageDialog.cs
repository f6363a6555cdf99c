using System;
using System.Drawing;
using System.Windows.Forms;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.PlatformControls {
  /// <summary>
  /// Shows one trace message in full (opened by double-clicking a row of the trace viewer).
  /// </summary>
  public class TraceMessageDialog : Form {

    public static DialogResult Show(IWin32Window pOwner, TraceMessage pMessage) {
      // The using disposes the form after ShowDialog returns, since a closed modal form is only
      // hidden and not disposed.
      using (var dialog = new TraceMessageDialog(pMessage)) {
        return dialog.ShowDialog(pOwner);
      }
    }

    public TraceMessageDialog(TraceMessage pMessage) {
      Text = "Trace Message";
      ClientSize = new Size(480, 260);
      StartPosition = FormStartPosition.CenterParent;
      mTextBox = new TextBox();
      mTextBox.Multiline = true;
      mTextBox.ReadOnly = true;
      mTextBox.ScrollBars = ScrollBars.Both;
      mTextBox.Dock = DockStyle.Fill;
      mTextBox.Text = String.Format("Time: {0}\r\nSource: {1}\r\nProcess: {2}\r\n\r\n{3}",
        pMessage.Timestamp, pMessage.Source, pMessage.ProcessName, pMessage.Message);
      var closeButton = new Button();
      closeButton.Text = "Close";
      closeButton.DialogResult = DialogResult.OK;
      closeButton.Dock = DockStyle.Bottom;
      // Docking runs from the last added control back, so the button added after the text box
      // takes the bottom edge and the text box fills the rest.
      Controls.Add(mTextBox);
      Controls.Add(closeButton);
      // Enter and Esc both close the dialog with OK.
      AcceptButton = closeButton;
      CancelButton = closeButton;
    }

    private TextBox mTextBox;
  }
}
