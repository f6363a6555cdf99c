/*
 * Dialog that hosts a NamingConventionControl above Ok and Cancel buttons, whose DialogResult
 * values close the form with that result when it is shown modally.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaFen.UI.WinForms.Design
{
  public class NamingConventionForm : Form
  {
    ///<summary> Designer support variable. </summary>
    private IContainer components;
    /// <summary>
    /// Internal so code in the same assembly can set and read FormatString and UseLowerCamelCase
    /// around showing the dialog.
    /// </summary>
    internal NamingConventionControl NamingConventionControl;
    private Button mOkButton;
    private Button mCancelButton;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public NamingConventionForm()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer Generated Code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NamingConventionForm));
      this.NamingConventionControl = new NamingConventionControl();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // NamingConventionControl
      // 
      this.NamingConventionControl.FormatString = null;
      this.NamingConventionControl.Location = new System.Drawing.Point(12, 12);
      this.NamingConventionControl.Name = "NamingConventionControl";
      this.NamingConventionControl.Size = new System.Drawing.Size(416, 184);
      this.NamingConventionControl.TabIndex = 0;
      this.NamingConventionControl.UseLowerCamelCase = false;
      // 
      // mOkButton
      // 
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(101, 215);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.Size = new System.Drawing.Size(75, 23);
      this.mOkButton.TabIndex = 1;
      this.mOkButton.Text = "Ok";
      // 
      // mCancelButton
      // 
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(212, 215);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 2;
      this.mCancelButton.Text = "Cancel";
      // 
      // NamingConventionForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(434, 254);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mOkButton);
      this.Controls.Add(this.NamingConventionControl);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Name = "NamingConventionForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Naming Convention Form";
      this.ResumeLayout(false);

    }
    #endregion
  }
}
