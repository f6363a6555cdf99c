namespace FensaFen.Install.ToolBoxInstaller
{
  partial class ToolBoxInstallerForm
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToolBoxInstallerForm));
      this.mAddButton = new System.Windows.Forms.Button();
      this.mRemoveButton = new System.Windows.Forms.Button();
      this.mCloseButton = new System.Windows.Forms.Button();
      this.mStatusStrip = new System.Windows.Forms.StatusStrip();
      this.mStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
      this.mCheckedListBox = new System.Windows.Forms.CheckedListBox();
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.mStatusStrip.SuspendLayout();
      this.SuspendLayout();
      // 
      // mAddButton
      // 
      this.mAddButton.Location = new System.Drawing.Point(12, 159);
      this.mAddButton.Name = "mAddButton";
      this.mAddButton.Size = new System.Drawing.Size(62, 23);
      this.mAddButton.TabIndex = 0;
      this.mAddButton.Text = "Add";
      this.mAddButton.UseVisualStyleBackColor = true;
      this.mAddButton.Click += new System.EventHandler(this.AddButtonClickHandler);
      // 
      // mRemoveButton
      // 
      this.mRemoveButton.Location = new System.Drawing.Point(95, 159);
      this.mRemoveButton.Name = "mRemoveButton";
      this.mRemoveButton.Size = new System.Drawing.Size(71, 23);
      this.mRemoveButton.TabIndex = 1;
      this.mRemoveButton.Text = "Remove All";
      this.mRemoveButton.UseVisualStyleBackColor = true;
      this.mRemoveButton.Click += new System.EventHandler(this.RemoveButtonClickHandler);
      // 
      // mCloseButton
      // 
      this.mCloseButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mCloseButton.Location = new System.Drawing.Point(185, 159);
      this.mCloseButton.Name = "mCloseButton";
      this.mCloseButton.Size = new System.Drawing.Size(62, 23);
      this.mCloseButton.TabIndex = 2;
      this.mCloseButton.Text = "Close";
      this.mCloseButton.UseVisualStyleBackColor = true;
      this.mCloseButton.Click += new System.EventHandler(this.mCloseButton_Click);
      // 
      // mStatusStrip
      // 
      this.mStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mStatusLabel});
      this.mStatusStrip.Location = new System.Drawing.Point(0, 191);
      this.mStatusStrip.Name = "mStatusStrip";
      this.mStatusStrip.Size = new System.Drawing.Size(258, 22);
      this.mStatusStrip.SizingGrip = false;
      this.mStatusStrip.TabIndex = 3;
      this.mStatusStrip.Text = "statusStrip";
      // 
      // mStatusLabel
      // 
      this.mStatusLabel.Name = "mStatusLabel";
      this.mStatusLabel.Size = new System.Drawing.Size(0, 17);
      // 
      // mCheckedListBox
      // 
      this.mCheckedListBox.FormattingEnabled = true;
      this.mCheckedListBox.Location = new System.Drawing.Point(12, 55);
      this.mCheckedListBox.Name = "mCheckedListBox";
      this.mCheckedListBox.Size = new System.Drawing.Size(235, 94);
      this.mCheckedListBox.TabIndex = 4;
      // 
      // textBox1
      // 
      this.textBox1.BackColor = System.Drawing.SystemColors.Control;
      this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.textBox1.Location = new System.Drawing.Point(12, 4);
      this.textBox1.Multiline = true;
      this.textBox1.Name = "textBox1";
      this.textBox1.Size = new System.Drawing.Size(235, 47);
      this.textBox1.TabIndex = 5;
      this.textBox1.Text = "Add or remove FensaFen DevForce Toolbox support for selected third party controls" +
    "";
      // 
      // ToolBoxInstallerForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(258, 213);
      this.Controls.Add(this.textBox1);
      this.Controls.Add(this.mCheckedListBox);
      this.Controls.Add(this.mStatusStrip);
      this.Controls.Add(this.mCloseButton);
      this.Controls.Add(this.mRemoveButton);
      this.Controls.Add(this.mAddButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ToolBoxInstallerForm";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
      this.Text = "FensaFen ToolBox Installer";
      this.mStatusStrip.ResumeLayout(false);
      this.mStatusStrip.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.Button mAddButton;
    private System.Windows.Forms.Button mRemoveButton;
    private System.Windows.Forms.Button mCloseButton;
    private System.Windows.Forms.StatusStrip mStatusStrip;
    private System.Windows.Forms.ToolStripStatusLabel mStatusLabel;
    private System.Windows.Forms.CheckedListBox mCheckedListBox;
    private System.Windows.Forms.TextBox textBox1;
  }
}
