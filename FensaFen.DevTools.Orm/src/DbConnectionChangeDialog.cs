/*
 * Modal dialog that asks whether to keep a changed database connection and update the schema, or
 * go back to the previous connection, and reports the choice as a bool. Callers go through
 * InitializeAndShow, which preselects the update option, shows the form over the given window and
 * returns true when the dialog ends with OK. The OK button is the one control that sets the
 * result, choosing OK or Cancel from whichever radio button is checked.
 */
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  ///<summary>
  /// Dialog to confirm whether to update the schema assoc according to the new database connection string
  ///</summary>
  public class DbConnectionChangeDialog : Form {

    private Container components;
    private Button mOkButton;
    private RadioButton mRevertConnectionRadioButton;
    private RichTextBox mRichTextBox;
    private RadioButton mUpdateConnectionRadioButton;

    DbConnectionChangeDialog() {
      InitializeComponent();
      mOkButton.Click += OkButtonClickHandler;
    }
    /// <summary>
    /// Capture the connection string change
    /// </summary>
    public static bool InitializeAndShow(IWin32Window pParentWindow) {
      DbConnectionChangeDialog dlg = new DbConnectionChangeDialog();
      // With update preselected, pressing OK without touching the radio buttons returns true.
      dlg.mUpdateConnectionRadioButton.Checked = true;
      DialogResult dlgResult = dlg.ShowDialog(pParentWindow);
      return dlgResult == DialogResult.OK;
    }

    void OkButtonClickHandler(object pSender, System.EventArgs pArgs) {
      // Setting DialogResult closes the modal form, and the revert choice maps to Cancel, so
      // InitializeAndShow returns false for it.
      DialogResult = mUpdateConnectionRadioButton.Checked ? DialogResult.OK : DialogResult.Cancel;
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      ComponentResourceManager lResources = new ComponentResourceManager(typeof(DbConnectionChangeDialog));
      mOkButton = new Button();
      mUpdateConnectionRadioButton = new RadioButton();
      mRevertConnectionRadioButton = new RadioButton();
      mRichTextBox = new RichTextBox();
      SuspendLayout();
      // 
      // mOkButton
      // 
      mOkButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
      mOkButton.Location = new System.Drawing.Point(170, 181);
      mOkButton.Name = "mOkButton";
      mOkButton.Size = new System.Drawing.Size(70, 24);
      mOkButton.TabIndex = 1;
      mOkButton.Text = "&Ok";
      // 
      // mUpdateConnectionRadioButton
      // 
      mUpdateConnectionRadioButton.AutoSize = true;
      mUpdateConnectionRadioButton.Location = new System.Drawing.Point(99, 100);
      mUpdateConnectionRadioButton.Name = "mUpdateConnectionRadioButton";
      mUpdateConnectionRadioButton.Size = new System.Drawing.Size(268, 17);
      mUpdateConnectionRadioButton.TabIndex = 8;
      mUpdateConnectionRadioButton.Text = "Update schema using the new database connection";
      // 
      // mRevertConnectionRadioButton
      // 
      mRevertConnectionRadioButton.AutoSize = true;
      mRevertConnectionRadioButton.Location = new System.Drawing.Point(99, 135);
      mRevertConnectionRadioButton.Name = "mRevertConnectionRadioButton";
      mRevertConnectionRadioButton.Size = new System.Drawing.Size(203, 17);
      mRevertConnectionRadioButton.TabIndex = 10;
      mRevertConnectionRadioButton.Text = "Revert to the old database connection";
      // 
      // mRichTextBox
      // 
      mRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
      mRichTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))), System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      mRichTextBox.Location = new System.Drawing.Point(29, 12);
      mRichTextBox.Name = "mRichTextBox";
      mRichTextBox.ReadOnly = true;
      mRichTextBox.Size = new System.Drawing.Size(370, 67);
      mRichTextBox.TabIndex = 12;
      mRichTextBox.Text = "The connection string just specified is different than the one last used to updat" +
          "e this schema\n\nDo you want to . . .";
      // 
      // DbConnectionChangeDialog
      // 
      ClientSize = new System.Drawing.Size(416, 237);
      ControlBox = false;
      Controls.Add(mRichTextBox);
      Controls.Add(mRevertConnectionRadioButton);
      Controls.Add(mUpdateConnectionRadioButton);
      Controls.Add(mOkButton);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      Icon = ((System.Drawing.Icon)(lResources.GetObject("$this.Icon")));
      MaximizeBox = false;
      MinimizeBox = false;
      Name = "DbConnectionChangeDialog";
      ShowInTaskbar = false;
      SizeGripStyle = SizeGripStyle.Show;
      StartPosition = FormStartPosition.CenterParent;
      Text = "Database Schema Update Options";
      Load += DbConnectionChangeDialog_Load;
      ResumeLayout(false);
      PerformLayout();

    }
    #endregion

    private void DbConnectionChangeDialog_Load(object sender, System.EventArgs e) {

    }
  }
}
