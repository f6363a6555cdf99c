using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FensaFen.Install.DatabaseInstaller {
  /// <summary>
  /// Lets the user pick the SQL Server instance the sample database is attached to, when a repair
  /// finds more than one. OK makes the picked instance Helper.SQLServerName.
  /// </summary>
  public class DatabaseInstanceForm : Form {
    private readonly ListBox mInstanceList = new ListBox();
    private readonly Button mOkButton = new Button();

    public DatabaseInstanceForm(IList<string> pSqlServers) {
      Text = "Select the SQL Server instance";
      mInstanceList.Dock = DockStyle.Fill;
      foreach (var name in pSqlServers) {
        mInstanceList.Items.Add(name);
      }
      mInstanceList.SelectedItem = Helper.SQLServerName;
      mOkButton.Text = "OK";
      mOkButton.Dock = DockStyle.Bottom;
      mOkButton.DialogResult = DialogResult.OK;
      mOkButton.Click += OkButtonClickHandler;
      Controls.Add(mInstanceList);
      Controls.Add(mOkButton);
      AcceptButton = mOkButton;
    }

    private void OkButtonClickHandler(object sender, EventArgs e) {
      if (mInstanceList.SelectedItem != null) {
        Helper.SQLServerName = (string)mInstanceList.SelectedItem;
      }
      Close();
    }
  }
}
