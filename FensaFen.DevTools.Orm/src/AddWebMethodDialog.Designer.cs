namespace FensaFen.DevTools.Orm {
  partial class AddWebMethodDialog {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        if (components != null) {
          components.Dispose();
        }
        mWebMethods.Clear();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddWebMethodDialog));
            this.mOperationGridView = new System.Windows.Forms.DataGridView();
            this.mCancelButton = new System.Windows.Forms.Button();
            this.mAddButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.mOperationGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // mOperationGridView
            // 
            this.mOperationGridView.AllowUserToOrderColumns = true;
            this.mOperationGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mOperationGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.mOperationGridView.Location = new System.Drawing.Point(12, 23);
            this.mOperationGridView.Name = "mOperationGridView";
            this.mOperationGridView.Size = new System.Drawing.Size(405, 293);
            this.mOperationGridView.TabIndex = 3;
            // 
            // mCancelButton
            // 
            this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.mCancelButton.Location = new System.Drawing.Point(286, 334);
            this.mCancelButton.Name = "mCancelButton";
            this.mCancelButton.Size = new System.Drawing.Size(80, 24);
            this.mCancelButton.TabIndex = 5;
            this.mCancelButton.Text = "&Cancel";
            // 
            // mAddButton
            // 
            this.mAddButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mAddButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.mAddButton.Location = new System.Drawing.Point(63, 334);
            this.mAddButton.Name = "mAddButton";
            this.mAddButton.Size = new System.Drawing.Size(76, 24);
            this.mAddButton.TabIndex = 4;
            this.mAddButton.Text = "&Add";
            // 
            // AddWebMethodDialog
            // 
            this.AcceptButton = this.mAddButton;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.CancelButton = this.mCancelButton;
            this.ClientSize = new System.Drawing.Size(429, 370);
            this.Controls.Add(this.mOperationGridView);
            this.Controls.Add(this.mCancelButton);
            this.Controls.Add(this.mAddButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(437, 408);
            this.Name = "AddWebMethodDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Unmapped Web Service Methods";
            ((System.ComponentModel.ISupportInitialize)(this.mOperationGridView)).EndInit();
            this.ResumeLayout(false);

    }

    #endregion

    private System.Windows.Forms.DataGridView mOperationGridView;
        private System.Windows.Forms.Button mCancelButton;
        private System.Windows.Forms.Button mAddButton;
    }
}
