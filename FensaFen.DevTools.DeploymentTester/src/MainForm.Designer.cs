using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace FensaFen.DevTools.DeploymentTester {
  partial class MainForm {

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent() {

      components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));

      mToolTip = new ToolTip(components);
      mServerClearCheckBox = new CheckBox();
      mClientClearCheckBox = new CheckBox();
      mBuildPathTextBox = new TextBox();
      mSourcePathTextBox = new TextBox();
      mLaunchButton = new Button();
      mDeployButton = new Button();
      mErrorProvider = new ErrorProvider(components);
      mTopPanel = new Panel();
      mProjectLanguageTextBox = new TextBox();
      mBuildPathLabel = new Label();
      mClientPathButton = new Button();
      mServerPathButton = new Button();
      mServerLabel = new Label();
      mServerPathTextBox = new TextBox();
      mClientPathLabel = new Label();
      mClientPathTextBox = new TextBox();
      mBuildTypeComboBox = new ComboBox();
      mSourcePathButton = new Button();
      mSourcePathLabel = new Label();
      mBottomPanel = new Panel();
      mDataGridView = new DataGridView();
      mStatusStrip = new StatusStrip();
      mStatusText = new ToolStripStatusLabel();
      ((ISupportInitialize)(this.mErrorProvider)).BeginInit();
      this.mTopPanel.SuspendLayout();
      this.mBottomPanel.SuspendLayout();
      ((ISupportInitialize)(this.mDataGridView)).BeginInit();
      this.mStatusStrip.SuspendLayout();
      this.SuspendLayout();

      this.mServerClearCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mServerClearCheckBox.Location = new Point(543, 112);
      this.mServerClearCheckBox.Name = "mServerClearCheckBox";
      this.mServerClearCheckBox.Size = new Size(128, 24);
      this.mServerClearCheckBox.TabIndex = 14;
      this.mServerClearCheckBox.Text = "Clear before deploy";
      this.mToolTip.SetToolTip(this.mServerClearCheckBox, "Clear directory contents before deploy");

      this.mClientClearCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mClientClearCheckBox.Location = new Point(543, 80);
      this.mClientClearCheckBox.Name = "mClientClearCheckBox";
      this.mClientClearCheckBox.Size = new Size(128, 24);
      this.mClientClearCheckBox.TabIndex = 10;
      this.mClientClearCheckBox.Text = "Clear before deploy";
      this.mToolTip.SetToolTip(this.mClientClearCheckBox, "Clear directory contents before deploy");
      // 
      // mBuildPathTextBox
      // 
      this.mBuildPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.mBuildPathTextBox.Location = new Point(116, 45);
      this.mBuildPathTextBox.Name = "mBuildPathTextBox";
      this.mBuildPathTextBox.ReadOnly = true;
      this.mBuildPathTextBox.Size = new Size(369, 20);
      this.mBuildPathTextBox.TabIndex = 5;
      this.mToolTip.SetToolTip(this.mBuildPathTextBox, "The path to the binaries for the executable");
      // 
      // mSourcePathTextBox
      // 
      this.mSourcePathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.mSourcePathTextBox.Location = new Point(116, 13);
      this.mSourcePathTextBox.Name = "mSourcePathTextBox";
      this.mSourcePathTextBox.Size = new Size(369, 20);
      this.mSourcePathTextBox.TabIndex = 1;
      this.mToolTip.SetToolTip(this.mSourcePathTextBox, "The path to the project for the executable");
      // 
      // mLaunchButton
      // 
      this.mLaunchButton.Location = new Point(120, 141);
      this.mLaunchButton.Name = "mLaunchButton";
      this.mLaunchButton.Size = new Size(104, 23);
      this.mLaunchButton.TabIndex = 16;
      this.mLaunchButton.Text = "View / Launch...";
      this.mToolTip.SetToolTip(this.mLaunchButton, "Test the deployment");
      // 
      // mDeployButton
      // 
      this.mDeployButton.Location = new Point(28, 141);
      this.mDeployButton.Name = "mDeployButton";
      this.mDeployButton.Size = new Size(75, 23);
      this.mDeployButton.TabIndex = 15;
      this.mDeployButton.Text = "Deploy";
      this.mToolTip.SetToolTip(this.mDeployButton, "Deploy files to client and server folders");
      // 
      // mErrorProvider
      // 
      this.mErrorProvider.ContainerControl = this;
      // 
      // mTopPanel
      // 
      this.mTopPanel.Controls.Add(this.mProjectLanguageTextBox);
      this.mTopPanel.Controls.Add(this.mLaunchButton);
      this.mTopPanel.Controls.Add(this.mServerClearCheckBox);
      this.mTopPanel.Controls.Add(this.mClientClearCheckBox);
      this.mTopPanel.Controls.Add(this.mDeployButton);
      this.mTopPanel.Controls.Add(this.mBuildPathLabel);
      this.mTopPanel.Controls.Add(this.mBuildPathTextBox);
      this.mTopPanel.Controls.Add(this.mClientPathButton);
      this.mTopPanel.Controls.Add(this.mServerPathButton);
      this.mTopPanel.Controls.Add(this.mServerLabel);
      this.mTopPanel.Controls.Add(this.mServerPathTextBox);
      this.mTopPanel.Controls.Add(this.mClientPathLabel);
      this.mTopPanel.Controls.Add(this.mClientPathTextBox);
      this.mTopPanel.Controls.Add(this.mBuildTypeComboBox);
      this.mTopPanel.Controls.Add(this.mSourcePathButton);
      this.mTopPanel.Controls.Add(this.mSourcePathTextBox);
      this.mTopPanel.Controls.Add(this.mSourcePathLabel);
      this.mTopPanel.Dock = DockStyle.Top;
      this.mTopPanel.Location = new Point(0, 0);
      this.mTopPanel.Name = "mTopPanel";
      this.mTopPanel.Size = new Size(669, 176);
      this.mTopPanel.TabIndex = 19;
      // 
      // mProjectLanguageTextBox
      // 
      this.mProjectLanguageTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mProjectLanguageTextBox.Enabled = false;
      this.mProjectLanguageTextBox.Location = new Point(559, 13);
      this.mProjectLanguageTextBox.Name = "mProjectLanguageTextBox";
      this.mProjectLanguageTextBox.ReadOnly = true;
      this.mProjectLanguageTextBox.Size = new Size(96, 20);
      this.mProjectLanguageTextBox.TabIndex = 3;
      // 
      // mBuildPathLabel
      // 
      this.mBuildPathLabel.Location = new Point(21, 45);
      this.mBuildPathLabel.Name = "mBuildPathLabel";
      this.mBuildPathLabel.Size = new Size(72, 23);
      this.mBuildPathLabel.TabIndex = 4;
      this.mBuildPathLabel.Text = "Build Path";
      this.mBuildPathLabel.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // mClientPathButton
      // 
      this.mClientPathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mClientPathButton.Location = new Point(503, 77);
      this.mClientPathButton.Name = "mClientPathButton";
      this.mClientPathButton.Size = new Size(24, 23);
      this.mClientPathButton.TabIndex = 9;
      this.mClientPathButton.Text = "...";
      // 
      // mServerPathButton
      // 
      this.mServerPathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mServerPathButton.Location = new Point(503, 109);
      this.mServerPathButton.Name = "mServerPathButton";
      this.mServerPathButton.Size = new Size(24, 23);
      this.mServerPathButton.TabIndex = 13;
      this.mServerPathButton.Text = "...";
      // 
      // mServerLabel
      // 
      this.mServerLabel.Location = new Point(21, 109);
      this.mServerLabel.Name = "mServerLabel";
      this.mServerLabel.Size = new Size(128, 23);
      this.mServerLabel.TabIndex = 11;
      this.mServerLabel.Text = "Server Deployment Path";
      this.mServerLabel.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // mServerPathTextBox
      // 
      this.mServerPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.mServerPathTextBox.Location = new Point(156, 109);
      this.mServerPathTextBox.Name = "mServerPathTextBox";
      this.mServerPathTextBox.Size = new Size(329, 20);
      this.mServerPathTextBox.TabIndex = 12;
      // 
      // mClientPathLabel
      // 
      this.mClientPathLabel.Location = new Point(21, 77);
      this.mClientPathLabel.Name = "mClientPathLabel";
      this.mClientPathLabel.Size = new Size(128, 23);
      this.mClientPathLabel.TabIndex = 7;
      this.mClientPathLabel.Text = "Client Deployment Path";
      this.mClientPathLabel.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // mClientPathTextBox
      // 
      this.mClientPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.mClientPathTextBox.Location = new Point(156, 77);
      this.mClientPathTextBox.Name = "mClientPathTextBox";
      this.mClientPathTextBox.Size = new Size(329, 20);
      this.mClientPathTextBox.TabIndex = 8;
      // 
      // mBuildTypeComboBox
      // 
      this.mBuildTypeComboBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mBuildTypeComboBox.Location = new Point(559, 45);
      this.mBuildTypeComboBox.Name = "mBuildTypeComboBox";
      this.mBuildTypeComboBox.Size = new Size(96, 21);
      this.mBuildTypeComboBox.TabIndex = 6;
      // 
      // mSourcePathButton
      // 
      this.mSourcePathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      this.mSourcePathButton.Location = new Point(503, 13);
      this.mSourcePathButton.Name = "mSourcePathButton";
      this.mSourcePathButton.Size = new Size(24, 20);
      this.mSourcePathButton.TabIndex = 2;
      this.mSourcePathButton.Text = "...";
      // 
      // mSourcePathLabel
      // 
      this.mSourcePathLabel.Location = new Point(21, 13);
      this.mSourcePathLabel.Name = "mSourcePathLabel";
      this.mSourcePathLabel.Size = new Size(72, 23);
      this.mSourcePathLabel.TabIndex = 0;
      this.mSourcePathLabel.Text = "Source Path";
      this.mSourcePathLabel.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // mBottomPanel
      // 
      this.mBottomPanel.Controls.Add(this.mDataGridView);
      this.mBottomPanel.Controls.Add(this.mStatusStrip);
      this.mBottomPanel.Dock = DockStyle.Fill;
      this.mBottomPanel.Location = new Point(0, 176);
      this.mBottomPanel.Name = "mBottomPanel";
      this.mBottomPanel.Size = new Size(669, 215);
      this.mBottomPanel.TabIndex = 20;
      // 
      // mDataGridView
      // 
      this.mDataGridView.AllowUserToAddRows = false;
      this.mDataGridView.AllowUserToDeleteRows = false;
      this.mDataGridView.AllowUserToOrderColumns = true;
      this.mDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.mDataGridView.Dock = DockStyle.Fill;
      this.mDataGridView.Location = new Point(0, 0);
      this.mDataGridView.Name = "mDataGridView";
      this.mDataGridView.Size = new Size(669, 193);
      this.mDataGridView.TabIndex = 0;
      // 
      // mStatusStrip
      // 
      this.mStatusStrip.Items.AddRange(new ToolStripItem[] {
            this.mStatusText});
      this.mStatusStrip.Location = new Point(0, 193);
      this.mStatusStrip.Name = "mStatusStrip";
      this.mStatusStrip.Size = new Size(669, 22);
      this.mStatusStrip.TabIndex = 1;
      this.mStatusStrip.Text = "statusStrip1";
      // 
      // mStatusText
      // 
      this.mStatusText.Name = "mStatusText";
      this.mStatusText.Size = new Size(0, 17);
      // 
      // MainForm
      // 
      this.AutoScaleBaseSize = new Size(5, 13);
      this.ClientSize = new Size(669, 391);
      this.Controls.Add(this.mBottomPanel);
      this.Controls.Add(this.mTopPanel);
      this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
      this.MinimumSize = new Size(580, 380);
      this.Name = "MainForm";
      this.Text = "N-Tier Configuration Starter";
      ((ISupportInitialize)(this.mErrorProvider)).EndInit();
      this.mTopPanel.ResumeLayout(false);
      this.mTopPanel.PerformLayout();
      this.mBottomPanel.ResumeLayout(false);
      this.mBottomPanel.PerformLayout();
      ((ISupportInitialize)(this.mDataGridView)).EndInit();
      this.mStatusStrip.ResumeLayout(false);
      this.mStatusStrip.PerformLayout();
      this.ResumeLayout(false);
    }
    #region Controls

    private DeployInfo mDeployInfo;
    
    private ToolTip mToolTip;
    private ErrorProvider mErrorProvider;
    private Panel mTopPanel;
    private Button mDeployButton;
    private Label mBuildPathLabel;
    private TextBox mBuildPathTextBox;
    private Button mClientPathButton;
    private Button mServerPathButton;
    private Label mServerLabel;
    private TextBox mServerPathTextBox;
    private Label mClientPathLabel;
    private TextBox mClientPathTextBox;
    private ComboBox mBuildTypeComboBox;
    private Button mSourcePathButton;
    private TextBox mSourcePathTextBox;
    private Label mSourcePathLabel;
    private CheckBox mClientClearCheckBox;
    private CheckBox mServerClearCheckBox;
    private Button mLaunchButton;
    private TextBox mProjectLanguageTextBox;
    private Panel mBottomPanel;
    private StatusStrip mStatusStrip;
    private DataGridView mDataGridView;
    private ToolStripStatusLabel mStatusText;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;


    #endregion
  }
}
