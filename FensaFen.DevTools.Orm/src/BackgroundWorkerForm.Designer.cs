namespace FensaFen.DevTools.Orm{
  partial class BackgroundWorkerForm  {

    private System.ComponentModel.IContainer components = null;

    protected override void Dispose (bool disposing) {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    void InitializeComponent () {
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mStatusLabel = new System.Windows.Forms.Label();
      this.mBackgroundWorker = new System.ComponentModel.BackgroundWorker();
      this.mProgressBar = new System.Windows.Forms.ProgressBar();
      this.SuspendLayout();
      this.mCancelButton.Location = new System.Drawing.Point(12, 54);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(75, 23);
      this.mCancelButton.TabIndex = 1;
      this.mCancelButton.Text = "&Cancel";
      this.mCancelButton.UseVisualStyleBackColor = true;
      this.mStatusLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mStatusLabel.Location = new System.Drawing.Point(12, 18);
      this.mStatusLabel.Name = "mStatusLabel";
      this.mStatusLabel.Size = new System.Drawing.Size(395, 24);
      this.mStatusLabel.TabIndex = 2;
      this.mBackgroundWorker.WorkerReportsProgress = true;
      this.mBackgroundWorker.WorkerSupportsCancellation = true;
      this.mProgressBar.Location = new System.Drawing.Point(93, 54);
      this.mProgressBar.Name = "mProgressBar";
      this.mProgressBar.Size = new System.Drawing.Size(314, 23);
      this.mProgressBar.TabIndex = 5;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(422, 96);
      this.ControlBox = false;
      this.Controls.Add(this.mProgressBar);
      this.Controls.Add(this.mStatusLabel);
      this.Controls.Add(this.mCancelButton);
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "BackgroundWorkerForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "BackgroundWorkerForm";
      this.ResumeLayout(false);
    }
    #endregion
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.Label mStatusLabel;
    private System.ComponentModel.BackgroundWorker mBackgroundWorker;
    private System.Windows.Forms.ProgressBar mProgressBar;
  }
}
