/*
 * Shows a block of text, here the XML of a config, in a read-only multiline text box with a
 * vertical scroll bar. The text box fills a resizable tool window above a bottom panel with an Ok
 * button, which closes a modal display with DialogResult.OK.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace FensaFen.DevTools.PropertyEditor {
  public class XmlViewForm : System.Windows.Forms.Form {
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Button mOkButton;
    private System.Windows.Forms.TextBox mTextBox;
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    public XmlViewForm() {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
    }

    /// <summary>
    /// Setting replaces the whole contents of the text box, and getting returns them; the user
    /// cannot edit them.
    /// </summary>
    public string Xml {
      get { return mTextBox.Text; }
      set { mTextBox.Text = value; }
    }
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing ) {
      if( disposing ) {
        if (components != null) {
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
      this.panel1 = new System.Windows.Forms.Panel();
      this.mOkButton = new System.Windows.Forms.Button();
      this.mTextBox = new System.Windows.Forms.TextBox();
      this.panel1.SuspendLayout();
      this.SuspendLayout();
      // 
      // panel1
      // 
      this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.mOkButton});
      this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
      this.panel1.Location = new System.Drawing.Point(0, 304);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(312, 40);
      this.panel1.TabIndex = 0;
      // 
      // mOkButton
      // 
      this.mOkButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
      this.mOkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mOkButton.Location = new System.Drawing.Point(16, 8);
      this.mOkButton.Name = "mOkButton";
      this.mOkButton.TabIndex = 0;
      this.mOkButton.Text = "Ok";
      // 
      // mTextBox
      // 
      this.mTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mTextBox.Multiline = true;
      this.mTextBox.Name = "mTextBox";
      this.mTextBox.ReadOnly = true;
      this.mTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.mTextBox.Size = new System.Drawing.Size(312, 304);
      this.mTextBox.TabIndex = 1;
      this.mTextBox.Text = "";
      // 
      // XmlViewForm
      // 
      this.ClientSize = new System.Drawing.Size(312, 344);
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                  this.mTextBox,
                                                                  this.panel1});
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
      this.Name = "XmlViewForm";
      this.Text = "Xml View";
      this.panel1.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion
  }
}
