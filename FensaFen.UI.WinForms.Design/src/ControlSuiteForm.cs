/*
 * Provides a modal dialog that hosts a ControlSuiteControl with Ok and Cancel buttons; each
 * button's DialogResult closes the form with that result. The caller must call Initialize on the
 * hosted control, set its values, show the form, and read the values back after OK.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design {
  public class ControlSuiteForm : Form {
    #region Declarations

    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Internal so that callers in this assembly can initialize and read the hosted control
    /// directly.
    /// </summary>
    internal ControlSuiteControl ControlSuiteControl;
    private Button mCancelButton;
    private Button mOkButton;

    #endregion

    #region Constructor

    public ControlSuiteForm() {
      this.InitializeComponent();
    }

    #endregion

    #region Overwritting Functions

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
      }
      base.Dispose(disposing);
    }
    #endregion

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ControlSuiteForm));
      this.ControlSuiteControl = new FensaFen.UI.WinForms.Design.ControlSuiteControl();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mOkButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // ControlSuiteControl
      // 
      this.ControlSuiteControl.Location = new System.Drawing.Point(12, 1);
      this.ControlSuiteControl.Name = "ControlSuiteControl";
      this.ControlSuiteControl.Size = new System.Drawing.Size(368, 192);
      this.ControlSuiteControl.TabIndex = 0;
      // 
      // mCancelButton
      // 
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(208, 199);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 4;
      this.mCancelButton.Text = "Cancel";
      // 
      // mOkButton
      // 
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(98, 199);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(75, 23);
      this.mOkButton.TabIndex = 3;
      this.mOkButton.Text = "Ok";
      // 
      // ControlSuiteForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(382, 241);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.ControlSuiteControl);
      this.Name = "ControlSuiteForm";
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Control Suite Form";
      this.ResumeLayout(false);

    }
    #endregion

  }
}
