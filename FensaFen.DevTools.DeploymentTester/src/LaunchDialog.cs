using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FensaFen.DevTools.DeploymentTester {
  /// <summary>
  /// Shows what was deployed to the server and client folders and starts a deployed program from
  /// either one (the selected file, else the first .exe), with its folder as working directory.
  /// </summary>
  public class LaunchDialog : Form {

    public LaunchDialog(string pClientPath, string pServerPath) {
      Text = "View / Launch";
      ClientSize = new Size(560, 320);
      StartPosition = FormStartPosition.CenterParent;
      var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      mServerList = AddSide(layout, 0, "Server: " + pServerPath, pServerPath, "Launch Server");
      mClientList = AddSide(layout, 1, "Client: " + pClientPath, pClientPath, "Launch Client");
      var closeButton = new Button { Text = "Close", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
      Controls.Add(layout);
      Controls.Add(closeButton);
      CancelButton = closeButton;
    }

    /// <summary>The files shown for the server folder.</summary>
    public ListBox ServerList { get { return mServerList; } }

    /// <summary>The files shown for the client folder.</summary>
    public ListBox ClientList { get { return mClientList; } }

    /// <summary>
    /// Starts the file selected in the list, else its first .exe; null when there is none.
    /// </summary>
    public static Process Launch(string pPath, string pSelectedFile) {
      string file = pSelectedFile;
      if (String.IsNullOrEmpty(file)) {
        var exes = Directory.GetFiles(pPath, "*.exe");
        if (exes.Length == 0) return null;
        file = Path.GetFileName(exes[0]);
      }
      var info = new ProcessStartInfo(Path.Combine(pPath, file)) { WorkingDirectory = pPath, UseShellExecute = false };
      return Process.Start(info);
    }

    private ListBox AddSide(TableLayoutPanel pLayout, int pColumn, string pCaption, string pPath, string pButtonText) {
      var label = new Label { Text = pCaption, AutoSize = true };
      var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
      foreach (var file in Directory.GetFiles(pPath)) list.Items.Add(Path.GetFileName(file));
      var button = new Button { Text = pButtonText, AutoSize = true };
      button.Click += (s, e) => {
        try {
          if (Launch(pPath, list.SelectedItem as string) == null) {
            MessageBox.Show(this, "No program to launch in " + pPath);
          }
        } catch (Exception ex) {
          MessageBox.Show(this, ex.Message, "Unable to launch", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      };
      pLayout.Controls.Add(label, pColumn, 0);
      pLayout.Controls.Add(list, pColumn, 1);
      pLayout.Controls.Add(button, pColumn, 2);
      return list;
    }

    private ListBox mServerList;
    private ListBox mClientList;
  }
}
