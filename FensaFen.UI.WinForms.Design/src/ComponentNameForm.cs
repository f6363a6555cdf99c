/*
 * Small modal dialog that asks for a component name. The caller sets LabelText and ComponentName,
 * shows the form, and reads ComponentName back when the result is OK. Pressing Enter triggers the
 * OK button through AcceptButton, and the Cancel button closes with DialogResult.Cancel. The
 * entered text is not validated, so it may be empty or not a valid identifier.
 */
using System.ComponentModel;

namespace FensaFen.UI.WinForms.Design {
	/// <summary>
	/// Summary description for ComponentNameForm.
	/// </summary>
	public class ComponentNameForm : System.Windows.Forms.Form {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.TextBox mComponentNameTextBox;
    private System.Windows.Forms.Label mComponentNameLabel;
    private System.Windows.Forms.Button mOkButton;

    public ComponentNameForm() {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    /// <summary>
    /// Reads and writes the text box directly, so the value is exactly what was typed, with no
    /// trimming.
    /// </summary>
    public string ComponentName {
      get {
        return mComponentNameTextBox.Text;
      }
      set {
        mComponentNameTextBox.Text = value;
      }
    }
    /// <summary>
    /// Replaces the default caption "Name" shown to the left of the text box.
    /// </summary>
    public string LabelText {
      get {
        return mComponentNameLabel.Text;
      }
      set {
        mComponentNameLabel.Text = value;
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if(components != null) {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.mComponentNameTextBox = new System.Windows.Forms.TextBox();
      this.mComponentNameLabel = new System.Windows.Forms.Label();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // mComponentNameTextBox
      // 
      this.mComponentNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
      this.mComponentNameTextBox.Location = new System.Drawing.Point(88, 8);
      this.mComponentNameTextBox.Name = "mComponentNameTextBox";
      this.mComponentNameTextBox.Size = new System.Drawing.Size(144, 20);
      this.mComponentNameTextBox.TabIndex = 0;
      // 
      // mComponentNameLabel
      // 
      this.mComponentNameLabel.Location = new System.Drawing.Point(0, 8);
      this.mComponentNameLabel.Name = "mComponentNameLabel";
      this.mComponentNameLabel.Size = new System.Drawing.Size(88, 23);
      this.mComponentNameLabel.TabIndex = 1;
      this.mComponentNameLabel.Text = "Name";
      this.mComponentNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(44, 40);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(75, 23);
      this.mOkButton.TabIndex = 2;
      this.mOkButton.Text = "Ok";
      // 
      // mCancelButton
      // 
      this.mCancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(124, 40);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 3;
      this.mCancelButton.Text = "Cancel";
      // 
      // ComponentNameForm
      // 
      this.AcceptButton = this.mOkButton;
      this.ClientSize = new System.Drawing.Size(242, 71);
      this.ControlBox = false;
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.mComponentNameLabel);
      this.Controls.Add(this.mComponentNameTextBox);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "ComponentNameForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Component Name";
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion
	}
}
