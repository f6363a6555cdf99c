/*
 * A fixed dialog with one text box, a label and OK/Cancel buttons. Callers set ClassName, and
 * LabelText if needed, before showing it, then read ClassName afterwards. The buttons'
 * DialogResult values close the form, and Enter triggers OK.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// Summary description for ClassNameDialog.
  /// </summary>
  public class ClassNameDialog : System.Windows.Forms.Form {
    private System.ComponentModel.Container components;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.TextBox mClassNameTextBox;
    private System.Windows.Forms.Label mClassNameLabel;
    private System.Windows.Forms.Button mOkButton;

    #region constructor/destructor

    public ClassNameDialog() {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    /// <summary>
    /// Reads and writes the text box directly, so the value is exactly what was typed: untrimmed
    /// and possibly empty.
    /// </summary>
    public string ClassName {
      get { return mClassNameTextBox.Text; }
      set { mClassNameTextBox.Text = value; }
    }

    public string LabelText {
      get { return mClassNameLabel.Text; }
      set { mClassNameLabel.Text = value; }
    }

    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #endregion
    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.mClassNameTextBox = new System.Windows.Forms.TextBox();
      this.mClassNameLabel = new System.Windows.Forms.Label();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // mClassNameTextBox
      // 
      this.mClassNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mClassNameTextBox.Location = new System.Drawing.Point(104, 12);
      this.mClassNameTextBox.Name = "mClassNameTextBox";
      this.mClassNameTextBox.Size = new System.Drawing.Size(193, 20);
      this.mClassNameTextBox.TabIndex = 0;
      // 
      // mClassNameLabel
      // 
      this.mClassNameLabel.Location = new System.Drawing.Point(10, 9);
      this.mClassNameLabel.Name = "mClassNameLabel";
      this.mClassNameLabel.Size = new System.Drawing.Size(88, 23);
      this.mClassNameLabel.TabIndex = 1;
      this.mClassNameLabel.Text = "New Class Name";
      this.mClassNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(65, 50);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(75, 23);
      this.mOkButton.TabIndex = 2;
      this.mOkButton.Text = "Ok";
      // 
      // mCancelButton
      // 
      this.mCancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(167, 50);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 3;
      this.mCancelButton.Text = "Cancel";
      // 
      // ComponentNameForm
      // 
      this.AcceptButton = this.mOkButton;
      this.ClientSize = new System.Drawing.Size(309, 94);
      this.ControlBox = false;
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.mClassNameLabel);
      this.Controls.Add(this.mClassNameTextBox);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "ComponentNameForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Abstract Class Name";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
  }
}
