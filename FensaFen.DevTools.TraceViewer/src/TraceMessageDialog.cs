using System;
using System.Drawing;
using System.Windows.Forms;

using FensaFen.Core;

namespace FensaFen.DevTools.TraceViewer {
  /// <summary>
  /// Shows one trace message in full (opened by double-clicking a row of the trace viewer).
  /// </summary>
  public class TraceMessageDialog : Form {

    public static DialogResult Show(IWin32Window pOwner, TraceMessage pMessage) {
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
      mTextBox.Text = String.Format("Event Id: {0}\r\nTime: {1}\r\nSource: {2}\r\nUser Name: {3}\r\n\r\n{4}",
        pMessage.Id, pMessage.Timestamp, pMessage.Source, pMessage.UserName, pMessage.Message);
      var closeButton = new Button();
      closeButton.Text = "Close";
      closeButton.DialogResult = DialogResult.OK;
      closeButton.Dock = DockStyle.Bottom;
      Controls.Add(mTextBox);
      Controls.Add(closeButton);
      AcceptButton = closeButton;
      CancelButton = closeButton;
    }

    private TextBox mTextBox;
  }
}
