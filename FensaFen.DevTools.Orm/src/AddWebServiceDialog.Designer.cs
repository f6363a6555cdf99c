namespace FensaFen.DevTools.Orm {
  partial class AddWebServiceDialog {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    void InitializeComponent () {
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mAddButton = new System.Windows.Forms.Button();
      this.mHeaderLabel = new System.Windows.Forms.Label();
      this.mWebRefListBox = new System.Windows.Forms.ListBox();
      this.mWebRefRadioButton = new System.Windows.Forms.RadioButton();
      this.mUrlRadioButton = new System.Windows.Forms.RadioButton();
      this.mUrlTextBox = new System.Windows.Forms.TextBox();
      this.mOptionsGroupBox = new System.Windows.Forms.GroupBox();
      this.mWcfCheckBox = new System.Windows.Forms.CheckBox();
      this.mReferenceNameLabel = new System.Windows.Forms.Label();
      this.mReferenceNameTextBox = new System.Windows.Forms.TextBox();
      this.mOptionsGroupBox.SuspendLayout();
      this.SuspendLayout();
      this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mCancelButton.CausesValidation = false;
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(350, 280);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(80, 24);
      this.mCancelButton.TabIndex = 7;
      this.mCancelButton.Text = "&Cancel";
      this.mAddButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mAddButton.Location = new System.Drawing.Point(126, 280);
      this.mAddButton.Name = "mAddButton";
      this.mAddButton.Size = new System.Drawing.Size(76, 24);
      this.mAddButton.TabIndex = 6;
      this.mAddButton.Text = "&Add";
      this.mHeaderLabel.AutoSize = true;
      this.mHeaderLabel.Location = new System.Drawing.Point(12, 18);
      this.mHeaderLabel.Name = "mHeaderLabel";
      this.mHeaderLabel.Size = new System.Drawing.Size(358, 13);
      this.mHeaderLabel.TabIndex = 0;
      this.mHeaderLabel.Text = "Enter the URL to a WSDL document or choose an existing web reference:";
      this.mWebRefListBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mWebRefListBox.FormattingEnabled = true;
      this.mWebRefListBox.Location = new System.Drawing.Point(15, 213);
      this.mWebRefListBox.Name = "mWebRefListBox";
      this.mWebRefListBox.Size = new System.Drawing.Size(518, 43);
      this.mWebRefListBox.TabIndex = 5;
      this.mWebRefRadioButton.AutoSize = true;
      this.mWebRefRadioButton.Location = new System.Drawing.Point(15, 190);
      this.mWebRefRadioButton.Name = "mWebRefRadioButton";
      this.mWebRefRadioButton.Size = new System.Drawing.Size(140, 17);
      this.mWebRefRadioButton.TabIndex = 4;
      this.mWebRefRadioButton.Text = "Existing Web &Reference";
      this.mWebRefRadioButton.UseVisualStyleBackColor = true;
      this.mUrlRadioButton.AutoSize = true;
      this.mUrlRadioButton.Checked = true;
      this.mUrlRadioButton.Location = new System.Drawing.Point(15, 47);
      this.mUrlRadioButton.Name = "mUrlRadioButton";
      this.mUrlRadioButton.Size = new System.Drawing.Size(47, 17);
      this.mUrlRadioButton.TabIndex = 1;
      this.mUrlRadioButton.TabStop = true;
      this.mUrlRadioButton.Text = "&URL";
      this.mUrlRadioButton.UseVisualStyleBackColor = true;
      this.mUrlTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mUrlTextBox.Location = new System.Drawing.Point(15, 70);
      this.mUrlTextBox.Name = "mUrlTextBox";
      this.mUrlTextBox.Size = new System.Drawing.Size(515, 20);
      this.mUrlTextBox.TabIndex = 2;
      this.mOptionsGroupBox.Controls.Add(this.mWcfCheckBox);
      this.mOptionsGroupBox.Controls.Add(this.mReferenceNameLabel);
      this.mOptionsGroupBox.Controls.Add(this.mReferenceNameTextBox);
      this.mOptionsGroupBox.Location = new System.Drawing.Point(27, 96);
      this.mOptionsGroupBox.Name = "mOptionsGroupBox";
      this.mOptionsGroupBox.Size = new System.Drawing.Size(343, 75);
      this.mOptionsGroupBox.TabIndex = 3;
      this.mOptionsGroupBox.TabStop = false;
      this.mOptionsGroupBox.Text = "Options";
      this.mWcfCheckBox.AutoSize = true;
      this.mWcfCheckBox.Location = new System.Drawing.Point(24, 49);
      this.mWcfCheckBox.Name = "mWcfCheckBox";
      this.mWcfCheckBox.Size = new System.Drawing.Size(126, 17);
      this.mWcfCheckBox.TabIndex = 2;
      this.mWcfCheckBox.Text = "Generate WCF Proxy";
      this.mWcfCheckBox.UseVisualStyleBackColor = true;
      this.mReferenceNameLabel.AutoSize = true;
      this.mReferenceNameLabel.Location = new System.Drawing.Point(21, 26);
      this.mReferenceNameLabel.Name = "mReferenceNameLabel";
      this.mReferenceNameLabel.Size = new System.Drawing.Size(88, 13);
      this.mReferenceNameLabel.TabIndex = 0;
      this.mReferenceNameLabel.Text = "Reference Name";
      this.mReferenceNameTextBox.Location = new System.Drawing.Point(139, 23);
      this.mReferenceNameTextBox.Name = "mReferenceNameTextBox";
      this.mReferenceNameTextBox.Size = new System.Drawing.Size(183, 20);
      this.mReferenceNameTextBox.TabIndex = 1;
      this.AcceptButton = this.mAddButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.mCancelButton;
      this.ClientSize = new System.Drawing.Size(548, 316);
      this.Controls.Add(this.mOptionsGroupBox);
      this.Controls.Add(this.mWebRefListBox);
      this.Controls.Add(this.mWebRefRadioButton);
      this.Controls.Add(this.mUrlRadioButton);
      this.Controls.Add(this.mUrlTextBox);
      this.Controls.Add(this.mHeaderLabel);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mAddButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "AddWebServiceDialog";
      this.ShowInTaskbar = false;
      this.Text = "Add Web Service ";
      this.mOptionsGroupBox.ResumeLayout(false);
      this.mOptionsGroupBox.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
    #endregion

    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.Button mAddButton;
    private System.Windows.Forms.Label mHeaderLabel;
    private System.Windows.Forms.ListBox mWebRefListBox;
    private System.Windows.Forms.RadioButton mWebRefRadioButton;
    private System.Windows.Forms.RadioButton mUrlRadioButton;
    private System.Windows.Forms.TextBox mUrlTextBox;
    private System.Windows.Forms.GroupBox mOptionsGroupBox;
    private System.Windows.Forms.CheckBox mWcfCheckBox;
    private System.Windows.Forms.Label mReferenceNameLabel;
    private System.Windows.Forms.TextBox mReferenceNameTextBox;
  }
}
