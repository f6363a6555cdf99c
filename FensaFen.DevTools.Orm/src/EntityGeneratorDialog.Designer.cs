using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace FensaFen.DevTools.Orm {
  public partial class EntityGeneratorDialog : Form {
    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EntityGeneratorDialog));
      this.mTopPanel = new System.Windows.Forms.Panel();
      this.mMainTabControl = new System.Windows.Forms.TabControl();
      this.mClassesTabPage = new System.Windows.Forms.TabPage();
      this.mSplitContainer = new System.Windows.Forms.SplitContainer();
      this.mRemoveDataSourceButton = new System.Windows.Forms.Button();
      this.mAddDataSourceButton = new System.Windows.Forms.Button();
      this.mDataSourcesLabel = new System.Windows.Forms.Label();
      this.mDataSourceGridView = new System.Windows.Forms.DataGridView();
      this.mShowAllClassesCheckBox = new System.Windows.Forms.CheckBox();
      this.label1 = new System.Windows.Forms.Label();
      this.mClassesGridView = new System.Windows.Forms.DataGridView();
      this.panel3 = new System.Windows.Forms.Panel();
      this.mNamespaceTextBox = new System.Windows.Forms.TextBox();
      this.mNamespaceLabel = new System.Windows.Forms.Label();
      this.mClassDetailTabPage = new System.Windows.Forms.TabPage();
      this.mClassTabControl = new System.Windows.Forms.TabControl();
      this.mClassTabPage = new System.Windows.Forms.TabPage();
      this.mPluralClassNameTextBox = new System.Windows.Forms.TextBox();
      this.mPluralClassNameLabel = new System.Windows.Forms.Label();
      this.mSubclassesLabel = new System.Windows.Forms.Label();
      this.mSubclassesListBox = new System.Windows.Forms.ListBox();
      this.mBaseClassComboBox = new System.Windows.Forms.ComboBox();
      this.mBaseClassLabel = new System.Windows.Forms.Label();
      this.mColumnSelectionOptionsComboBox = new System.Windows.Forms.ComboBox();
      this.mColumnSelectionOptionsLabel = new System.Windows.Forms.Label();
      this.mSqlWhereClauseTextBox = new System.Windows.Forms.TextBox();
      this.mSqlWhereClauseLabel = new System.Windows.Forms.Label();
      this.mConcurrencyColumnComboBox = new System.Windows.Forms.ComboBox();
      this.mClassNameTextBox = new System.Windows.Forms.TextBox();
      this.mConcurrencyColumnLabel = new System.Windows.Forms.Label();
      this.label5 = new System.Windows.Forms.Label();
      this.mPropertiesTabPage = new System.Windows.Forms.TabPage();
      this.mAbstractPropertiesGridView = new System.Windows.Forms.DataGridView();
      this.mPropertiesGridView = new System.Windows.Forms.DataGridView();
      this.mRelationPropertiesTabPage = new System.Windows.Forms.TabPage();
      this.mRelationPropertiesGridView = new System.Windows.Forms.DataGridView();
      this.mEnumsTabPage = new System.Windows.Forms.TabPage();
      this.mEnumsGridView = new System.Windows.Forms.DataGridView();
      this.panel1 = new System.Windows.Forms.Panel();
      this.label4 = new System.Windows.Forms.Label();
      this.mIsEnumCheckBox = new System.Windows.Forms.CheckBox();
      this.mEnumIdColumnLabel = new System.Windows.Forms.Label();
      this.mEnumDescriptionColumnComboBox = new System.Windows.Forms.ComboBox();
      this.label3 = new System.Windows.Forms.Label();
      this.label10 = new System.Windows.Forms.Label();
      this.mParametersTabPage = new System.Windows.Forms.TabPage();
      this.mParametersGridView = new System.Windows.Forms.DataGridView();
      this.mClassPanel = new System.Windows.Forms.Panel();
      this.mSourceTypeLabel = new System.Windows.Forms.Label();
      this.mSourceNameDataLabel = new System.Windows.Forms.Label();
      this.mClassNameComboBox = new System.Windows.Forms.ComboBox();
      this.mClassNameComboLabel = new System.Windows.Forms.Label();
      this.mToolTip = new System.Windows.Forms.ToolTip(this.components);
      this.mOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.mSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.mToolStrip = new System.Windows.Forms.ToolStrip();
      this.mNewTsButton = new System.Windows.Forms.ToolStripButton();
      this.mOpenTsButton = new System.Windows.Forms.ToolStripButton();
      this.mSaveTsButton = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
      this.mAddClassTsButton = new System.Windows.Forms.ToolStripButton();
      this.mAddAbstractClassTsButton = new System.Windows.Forms.ToolStripButton();
      this.mDeleteClassTsButton = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
      this.mUndoClassTsButton = new System.Windows.Forms.ToolStripButton();
      this.mUndoAllClassesTsButton = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
      this.mEditRelationsTsButton = new System.Windows.Forms.ToolStripButton();
      this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
      this.mLanguageLabel = new System.Windows.Forms.ToolStripLabel();
      this.mLanguageComboBox = new System.Windows.Forms.ToolStripComboBox();
      this.mMenuStrip = new System.Windows.Forms.MenuStrip();
      this.mFileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mNewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mOpenMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
      this.mSaveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mSaveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
      this.mExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mEditMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mAddClassMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mAddAbstractClassMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mDeleteClassMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mUndoClassMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mUndoAllClassesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator17 = new System.Windows.Forms.ToolStripSeparator();
      this.mCopyPropertiesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mPastePropertiesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mCutPropertiesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
      this.mPropertyNameToDbNameMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mPropertyNameToPascalCaseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mPropertyDatatypeSynchronizedMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mClassNameToDbNameMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mClassNameToPascalCaseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mViewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mEditRelationsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
      this.mRefreshDatabaseMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.optionsMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
      this.mDatabaseSchemaOptionsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mUsePreferredSchemaDiscoveryMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
      this.mUseGenericsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mUsePascalCasingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
      this.mShowSystemObjectsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
      this.mVerificationOptionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
      this.mEnableWebPublishingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
      this.mGenerateAfterSaveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mGenerateAppHelperMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mGenerateAllFilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mHelpContentsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mHelpIndexMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mHelpSearchMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripSeparator16 = new System.Windows.Forms.ToolStripSeparator();
      this.mHelpAboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.mStatusStrip = new System.Windows.Forms.StatusStrip();
      this.mMessageStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
      this.mToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
      this.mContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.mTopPanel.SuspendLayout();
      this.mMainTabControl.SuspendLayout();
      this.mClassesTabPage.SuspendLayout();
      this.mSplitContainer.Panel1.SuspendLayout();
      this.mSplitContainer.Panel2.SuspendLayout();
      this.mSplitContainer.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mDataSourceGridView)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.mClassesGridView)).BeginInit();
      this.panel3.SuspendLayout();
      this.mClassDetailTabPage.SuspendLayout();
      this.mClassTabControl.SuspendLayout();
      this.mClassTabPage.SuspendLayout();
      this.mPropertiesTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mAbstractPropertiesGridView)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.mPropertiesGridView)).BeginInit();
      this.mRelationPropertiesTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mRelationPropertiesGridView)).BeginInit();
      this.mEnumsTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mEnumsGridView)).BeginInit();
      this.panel1.SuspendLayout();
      this.mParametersTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mParametersGridView)).BeginInit();
      this.mClassPanel.SuspendLayout();
      this.mToolStrip.SuspendLayout();
      this.mMenuStrip.SuspendLayout();
      this.mStatusStrip.SuspendLayout();
      this.SuspendLayout();
      // 
      // mTopPanel
      // 
      this.mTopPanel.Controls.Add(this.mMainTabControl);
      this.mTopPanel.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mTopPanel.Location = new System.Drawing.Point(0, 49);
      this.mTopPanel.Name = "mTopPanel";
      this.mTopPanel.Size = new System.Drawing.Size(704, 427);
      this.mTopPanel.TabIndex = 1;
      // 
      // mMainTabControl
      // 
      this.mMainTabControl.Controls.Add(this.mClassesTabPage);
      this.mMainTabControl.Controls.Add(this.mClassDetailTabPage);
      this.mMainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mMainTabControl.HotTrack = true;
      this.mMainTabControl.Location = new System.Drawing.Point(0, 0);
      this.mMainTabControl.Name = "mMainTabControl";
      this.mMainTabControl.Padding = new System.Drawing.Point(20, 7);
      this.mMainTabControl.SelectedIndex = 0;
      this.mMainTabControl.Size = new System.Drawing.Size(704, 427);
      this.mMainTabControl.TabIndex = 13;
      // 
      // mClassesTabPage
      // 
      this.mClassesTabPage.Controls.Add(this.mSplitContainer);
      this.mClassesTabPage.Controls.Add(this.panel3);
      this.mClassesTabPage.Location = new System.Drawing.Point(4, 30);
      this.mClassesTabPage.Name = "mClassesTabPage";
      this.mClassesTabPage.Padding = new System.Windows.Forms.Padding(3);
      this.mClassesTabPage.Size = new System.Drawing.Size(696, 393);
      this.mClassesTabPage.TabIndex = 0;
      this.mClassesTabPage.Text = "All Classes";
      // 
      // mSplitContainer
      // 
      this.mSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mSplitContainer.Location = new System.Drawing.Point(3, 50);
      this.mSplitContainer.Name = "mSplitContainer";
      this.mSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
      // 
      // mSplitContainer.Panel1
      // 
      this.mSplitContainer.Panel1.BackColor = System.Drawing.SystemColors.Control;
      this.mSplitContainer.Panel1.Controls.Add(this.mRemoveDataSourceButton);
      this.mSplitContainer.Panel1.Controls.Add(this.mAddDataSourceButton);
      this.mSplitContainer.Panel1.Controls.Add(this.mDataSourcesLabel);
      this.mSplitContainer.Panel1.Controls.Add(this.mDataSourceGridView);
      this.mSplitContainer.Panel1.Controls.Add(this.mShowAllClassesCheckBox);
      // 
      // mSplitContainer.Panel2
      // 
      this.mSplitContainer.Panel2.BackColor = System.Drawing.SystemColors.Control;
      this.mSplitContainer.Panel2.Controls.Add(this.label1);
      this.mSplitContainer.Panel2.Controls.Add(this.mClassesGridView);
      this.mSplitContainer.Size = new System.Drawing.Size(690, 340);
      this.mSplitContainer.SplitterDistance = 91;
      this.mSplitContainer.TabIndex = 11;
      // 
      // mRemoveDataSourceButton
      // 
      this.mRemoveDataSourceButton.Location = new System.Drawing.Point(223, 4);
      this.mRemoveDataSourceButton.Name = "mRemoveDataSourceButton";
      this.mRemoveDataSourceButton.Size = new System.Drawing.Size(75, 23);
      this.mRemoveDataSourceButton.TabIndex = 29;
      this.mRemoveDataSourceButton.Text = "Remove";
      this.mToolTip.SetToolTip(this.mRemoveDataSourceButton, "Remove selected key and data source");
      this.mRemoveDataSourceButton.UseVisualStyleBackColor = true;
      // 
      // mAddDataSourceButton
      // 
      this.mAddDataSourceButton.Location = new System.Drawing.Point(142, 4);
      this.mAddDataSourceButton.Name = "mAddDataSourceButton";
      this.mAddDataSourceButton.Size = new System.Drawing.Size(75, 23);
      this.mAddDataSourceButton.TabIndex = 28;
      this.mAddDataSourceButton.Text = "Add";
      this.mToolTip.SetToolTip(this.mAddDataSourceButton, "Add new key and data source");
      this.mAddDataSourceButton.UseVisualStyleBackColor = true;
      // 
      // mDataSourcesLabel
      // 
      this.mDataSourcesLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mDataSourcesLabel.Location = new System.Drawing.Point(12, 3);
      this.mDataSourcesLabel.Name = "mDataSourcesLabel";
      this.mDataSourcesLabel.Size = new System.Drawing.Size(111, 22);
      this.mDataSourcesLabel.TabIndex = 27;
      this.mDataSourcesLabel.Text = "Data Source Keys";
      this.mDataSourcesLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mDataSourceGridView
      // 
      this.mDataSourceGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mDataSourceGridView.Location = new System.Drawing.Point(13, 31);
      this.mDataSourceGridView.Name = "mDataSourceGridView";
      this.mDataSourceGridView.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.mDataSourceGridView.Size = new System.Drawing.Size(664, 57);
      this.mDataSourceGridView.TabIndex = 13;
      // 
      // mShowAllClassesCheckBox
      // 
      this.mShowAllClassesCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.mShowAllClassesCheckBox.AutoSize = true;
      this.mShowAllClassesCheckBox.Location = new System.Drawing.Point(573, 8);
      this.mShowAllClassesCheckBox.Name = "mShowAllClassesCheckBox";
      this.mShowAllClassesCheckBox.Size = new System.Drawing.Size(104, 17);
      this.mShowAllClassesCheckBox.TabIndex = 25;
      this.mShowAllClassesCheckBox.Text = "Show all classes";
      this.mToolTip.SetToolTip(this.mShowAllClassesCheckBox, "Show classes for all keys or just the selected key");
      this.mShowAllClassesCheckBox.UseVisualStyleBackColor = true;
      // 
      // label1
      // 
      this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label1.Location = new System.Drawing.Point(10, 0);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(98, 22);
      this.label1.TabIndex = 28;
      this.label1.Text = "Classes";
      this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mClassesGridView
      // 
      this.mClassesGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mClassesGridView.Location = new System.Drawing.Point(13, 25);
      this.mClassesGridView.Name = "mClassesGridView";
      this.mClassesGridView.Size = new System.Drawing.Size(664, 217);
      this.mClassesGridView.TabIndex = 12;
      // 
      // panel3
      // 
      this.panel3.Controls.Add(this.mNamespaceTextBox);
      this.panel3.Controls.Add(this.mNamespaceLabel);
      this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel3.Location = new System.Drawing.Point(3, 3);
      this.panel3.Name = "panel3";
      this.panel3.Size = new System.Drawing.Size(690, 47);
      this.panel3.TabIndex = 10;
      // 
      // mNamespaceTextBox
      // 
      this.mNamespaceTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mNamespaceTextBox.Location = new System.Drawing.Point(116, 15);
      this.mNamespaceTextBox.Name = "mNamespaceTextBox";
      this.mNamespaceTextBox.Size = new System.Drawing.Size(394, 20);
      this.mNamespaceTextBox.TabIndex = 27;
      this.mToolTip.SetToolTip(this.mNamespaceTextBox, "Namespace for generated classes");
      // 
      // mNamespaceLabel
      // 
      this.mNamespaceLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mNamespaceLabel.Location = new System.Drawing.Point(12, 13);
      this.mNamespaceLabel.Name = "mNamespaceLabel";
      this.mNamespaceLabel.Size = new System.Drawing.Size(85, 22);
      this.mNamespaceLabel.TabIndex = 26;
      this.mNamespaceLabel.Text = "Namespace";
      this.mNamespaceLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mClassDetailTabPage
      // 
      this.mClassDetailTabPage.Controls.Add(this.mClassTabControl);
      this.mClassDetailTabPage.Controls.Add(this.mClassPanel);
      this.mClassDetailTabPage.Location = new System.Drawing.Point(4, 30);
      this.mClassDetailTabPage.Name = "mClassDetailTabPage";
      this.mClassDetailTabPage.Padding = new System.Windows.Forms.Padding(3);
      this.mClassDetailTabPage.Size = new System.Drawing.Size(696, 393);
      this.mClassDetailTabPage.TabIndex = 1;
      this.mClassDetailTabPage.Text = "Class Detail";
      // 
      // mClassTabControl
      // 
      this.mClassTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mClassTabControl.Controls.Add(this.mClassTabPage);
      this.mClassTabControl.Controls.Add(this.mPropertiesTabPage);
      this.mClassTabControl.Controls.Add(this.mRelationPropertiesTabPage);
      this.mClassTabControl.Controls.Add(this.mEnumsTabPage);
      this.mClassTabControl.Controls.Add(this.mParametersTabPage);
      this.mClassTabControl.Location = new System.Drawing.Point(9, 58);
      this.mClassTabControl.Name = "mClassTabControl";
      this.mClassTabControl.SelectedIndex = 0;
      this.mClassTabControl.Size = new System.Drawing.Size(679, 329);
      this.mClassTabControl.TabIndex = 10;
      // 
      // mClassTabPage
      // 
      this.mClassTabPage.Controls.Add(this.mPluralClassNameTextBox);
      this.mClassTabPage.Controls.Add(this.mPluralClassNameLabel);
      this.mClassTabPage.Controls.Add(this.mSubclassesLabel);
      this.mClassTabPage.Controls.Add(this.mSubclassesListBox);
      this.mClassTabPage.Controls.Add(this.mBaseClassComboBox);
      this.mClassTabPage.Controls.Add(this.mBaseClassLabel);
      this.mClassTabPage.Controls.Add(this.mColumnSelectionOptionsComboBox);
      this.mClassTabPage.Controls.Add(this.mColumnSelectionOptionsLabel);
      this.mClassTabPage.Controls.Add(this.mSqlWhereClauseTextBox);
      this.mClassTabPage.Controls.Add(this.mSqlWhereClauseLabel);
      this.mClassTabPage.Controls.Add(this.mConcurrencyColumnComboBox);
      this.mClassTabPage.Controls.Add(this.mClassNameTextBox);
      this.mClassTabPage.Controls.Add(this.mConcurrencyColumnLabel);
      this.mClassTabPage.Controls.Add(this.label5);
      this.mClassTabPage.Location = new System.Drawing.Point(4, 22);
      this.mClassTabPage.Name = "mClassTabPage";
      this.mClassTabPage.Size = new System.Drawing.Size(671, 303);
      this.mClassTabPage.TabIndex = 0;
      this.mClassTabPage.Text = "Class";
      this.mClassTabPage.Visible = false;
      // 
      // mPluralClassNameTextBox
      // 
      this.mPluralClassNameTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mPluralClassNameTextBox.Location = new System.Drawing.Point(468, 17);
      this.mPluralClassNameTextBox.Name = "mPluralClassNameTextBox";
      this.mPluralClassNameTextBox.Size = new System.Drawing.Size(188, 20);
      this.mPluralClassNameTextBox.TabIndex = 1;
      this.mToolTip.SetToolTip(this.mPluralClassNameTextBox, "Entity class plural name (required)");
      // 
      // mPluralClassNameLabel
      // 
      this.mPluralClassNameLabel.Location = new System.Drawing.Point(360, 20);
      this.mPluralClassNameLabel.Name = "mPluralClassNameLabel";
      this.mPluralClassNameLabel.Size = new System.Drawing.Size(102, 21);
      this.mPluralClassNameLabel.TabIndex = 20;
      this.mPluralClassNameLabel.Text = "Plural Class Name";
      // 
      // mSubclassesLabel
      // 
      this.mSubclassesLabel.AutoSize = true;
      this.mSubclassesLabel.Location = new System.Drawing.Point(389, 55);
      this.mSubclassesLabel.Name = "mSubclassesLabel";
      this.mSubclassesLabel.Size = new System.Drawing.Size(61, 13);
      this.mSubclassesLabel.TabIndex = 19;
      this.mSubclassesLabel.Text = "Subclasses";
      // 
      // mSubclassesListBox
      // 
      this.mSubclassesListBox.FormattingEnabled = true;
      this.mSubclassesListBox.Location = new System.Drawing.Point(470, 55);
      this.mSubclassesListBox.Name = "mSubclassesListBox";
      this.mSubclassesListBox.Size = new System.Drawing.Size(186, 95);
      this.mSubclassesListBox.TabIndex = 6;
      // 
      // mBaseClassComboBox
      // 
      this.mBaseClassComboBox.FormattingEnabled = true;
      this.mBaseClassComboBox.Location = new System.Drawing.Point(154, 52);
      this.mBaseClassComboBox.Name = "mBaseClassComboBox";
      this.mBaseClassComboBox.Size = new System.Drawing.Size(188, 21);
      this.mBaseClassComboBox.TabIndex = 2;
      this.mToolTip.SetToolTip(this.mBaseClassComboBox, "Base class from which this class derives");
      // 
      // mBaseClassLabel
      // 
      this.mBaseClassLabel.AutoSize = true;
      this.mBaseClassLabel.Location = new System.Drawing.Point(12, 55);
      this.mBaseClassLabel.Name = "mBaseClassLabel";
      this.mBaseClassLabel.Size = new System.Drawing.Size(59, 13);
      this.mBaseClassLabel.TabIndex = 15;
      this.mBaseClassLabel.Text = "Base Class";
      // 
      // mColumnSelectionOptionsComboBox
      // 
      this.mColumnSelectionOptionsComboBox.FormattingEnabled = true;
      this.mColumnSelectionOptionsComboBox.Location = new System.Drawing.Point(154, 89);
      this.mColumnSelectionOptionsComboBox.Name = "mColumnSelectionOptionsComboBox";
      this.mColumnSelectionOptionsComboBox.Size = new System.Drawing.Size(188, 21);
      this.mColumnSelectionOptionsComboBox.TabIndex = 3;
      // 
      // mColumnSelectionOptionsLabel
      // 
      this.mColumnSelectionOptionsLabel.Location = new System.Drawing.Point(12, 92);
      this.mColumnSelectionOptionsLabel.Name = "mColumnSelectionOptionsLabel";
      this.mColumnSelectionOptionsLabel.Size = new System.Drawing.Size(138, 22);
      this.mColumnSelectionOptionsLabel.TabIndex = 13;
      this.mColumnSelectionOptionsLabel.Text = "Column Selection Options";
      // 
      // mSqlWhereClauseTextBox
      // 
      this.mSqlWhereClauseTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mSqlWhereClauseTextBox.Location = new System.Drawing.Point(154, 161);
      this.mSqlWhereClauseTextBox.Multiline = true;
      this.mSqlWhereClauseTextBox.Name = "mSqlWhereClauseTextBox";
      this.mSqlWhereClauseTextBox.Size = new System.Drawing.Size(502, 127);
      this.mSqlWhereClauseTextBox.TabIndex = 5;
      this.mToolTip.SetToolTip(this.mSqlWhereClauseTextBox, "“Where” clause that limits rows belonging to this class.");
      // 
      // mSqlWhereClauseLabel
      // 
      this.mSqlWhereClauseLabel.Location = new System.Drawing.Point(12, 161);
      this.mSqlWhereClauseLabel.Name = "mSqlWhereClauseLabel";
      this.mSqlWhereClauseLabel.Size = new System.Drawing.Size(127, 20);
      this.mSqlWhereClauseLabel.TabIndex = 11;
      this.mSqlWhereClauseLabel.Text = "Sql Where Clause";
      // 
      // mConcurrencyColumnComboBox
      // 
      this.mConcurrencyColumnComboBox.FormattingEnabled = true;
      this.mConcurrencyColumnComboBox.Location = new System.Drawing.Point(154, 126);
      this.mConcurrencyColumnComboBox.Name = "mConcurrencyColumnComboBox";
      this.mConcurrencyColumnComboBox.Size = new System.Drawing.Size(188, 21);
      this.mConcurrencyColumnComboBox.TabIndex = 4;
      this.mToolTip.SetToolTip(this.mConcurrencyColumnComboBox, "Optimistic currency reference column of the current class");
      // 
      // mClassNameTextBox
      // 
      this.mClassNameTextBox.Location = new System.Drawing.Point(154, 17);
      this.mClassNameTextBox.Name = "mClassNameTextBox";
      this.mClassNameTextBox.Size = new System.Drawing.Size(188, 20);
      this.mClassNameTextBox.TabIndex = 0;
      this.mToolTip.SetToolTip(this.mClassNameTextBox, "Entity class name (required)");
      // 
      // mConcurrencyColumnLabel
      // 
      this.mConcurrencyColumnLabel.Location = new System.Drawing.Point(12, 129);
      this.mConcurrencyColumnLabel.Name = "mConcurrencyColumnLabel";
      this.mConcurrencyColumnLabel.Size = new System.Drawing.Size(112, 22);
      this.mConcurrencyColumnLabel.TabIndex = 9;
      this.mConcurrencyColumnLabel.Text = "Concurrency Column";
      // 
      // label5
      // 
      this.label5.Location = new System.Drawing.Point(12, 20);
      this.label5.Name = "label5";
      this.label5.Size = new System.Drawing.Size(127, 21);
      this.label5.TabIndex = 0;
      this.label5.Text = "Class Name";
      // 
      // mPropertiesTabPage
      // 
      this.mPropertiesTabPage.Controls.Add(this.mAbstractPropertiesGridView);
      this.mPropertiesTabPage.Controls.Add(this.mPropertiesGridView);
      this.mPropertiesTabPage.Location = new System.Drawing.Point(4, 22);
      this.mPropertiesTabPage.Name = "mPropertiesTabPage";
      this.mPropertiesTabPage.Size = new System.Drawing.Size(671, 303);
      this.mPropertiesTabPage.TabIndex = 1;
      this.mPropertiesTabPage.Text = "Simple Properties";
      this.mPropertiesTabPage.Visible = false;
      // 
      // mAbstractPropertiesGridView
      // 
      this.mAbstractPropertiesGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mAbstractPropertiesGridView.Location = new System.Drawing.Point(325, 24);
      this.mAbstractPropertiesGridView.Name = "mAbstractPropertiesGridView";
      this.mAbstractPropertiesGridView.Size = new System.Drawing.Size(248, 237);
      this.mAbstractPropertiesGridView.TabIndex = 2;
      // 
      // mPropertiesGridView
      // 
      this.mPropertiesGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mPropertiesGridView.Location = new System.Drawing.Point(37, 24);
      this.mPropertiesGridView.Name = "mPropertiesGridView";
      this.mPropertiesGridView.Size = new System.Drawing.Size(257, 234);
      this.mPropertiesGridView.TabIndex = 0;
      // 
      // mRelationPropertiesTabPage
      // 
      this.mRelationPropertiesTabPage.Controls.Add(this.mRelationPropertiesGridView);
      this.mRelationPropertiesTabPage.Location = new System.Drawing.Point(4, 22);
      this.mRelationPropertiesTabPage.Name = "mRelationPropertiesTabPage";
      this.mRelationPropertiesTabPage.Size = new System.Drawing.Size(671, 303);
      this.mRelationPropertiesTabPage.TabIndex = 4;
      this.mRelationPropertiesTabPage.Text = "Relation Properties";
      // 
      // mRelationPropertiesGridView
      // 
      this.mRelationPropertiesGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mRelationPropertiesGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mRelationPropertiesGridView.Location = new System.Drawing.Point(0, 0);
      this.mRelationPropertiesGridView.Name = "mRelationPropertiesGridView";
      this.mRelationPropertiesGridView.Size = new System.Drawing.Size(671, 303);
      this.mRelationPropertiesGridView.TabIndex = 0;
      // 
      // mEnumsTabPage
      // 
      this.mEnumsTabPage.Controls.Add(this.mEnumsGridView);
      this.mEnumsTabPage.Controls.Add(this.panel1);
      this.mEnumsTabPage.Location = new System.Drawing.Point(4, 22);
      this.mEnumsTabPage.Name = "mEnumsTabPage";
      this.mEnumsTabPage.Size = new System.Drawing.Size(671, 303);
      this.mEnumsTabPage.TabIndex = 3;
      this.mEnumsTabPage.Text = "Enums";
      // 
      // mEnumsGridView
      // 
      this.mEnumsGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mEnumsGridView.Location = new System.Drawing.Point(0, 111);
      this.mEnumsGridView.Name = "mEnumsGridView";
      this.mEnumsGridView.Size = new System.Drawing.Size(671, 192);
      this.mEnumsGridView.TabIndex = 2;
      // 
      // panel1
      // 
      this.panel1.Controls.Add(this.label4);
      this.panel1.Controls.Add(this.mIsEnumCheckBox);
      this.panel1.Controls.Add(this.mEnumIdColumnLabel);
      this.panel1.Controls.Add(this.mEnumDescriptionColumnComboBox);
      this.panel1.Controls.Add(this.label3);
      this.panel1.Controls.Add(this.label10);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel1.Location = new System.Drawing.Point(0, 0);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(671, 111);
      this.panel1.TabIndex = 1;
      // 
      // label4
      // 
      this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label4.Location = new System.Drawing.Point(162, 17);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(444, 23);
      this.label4.TabIndex = 5;
      this.label4.Text = "Checking this will cause enum instances to be generated for each row in this tabl" +
          "e";
      this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mIsEnumCheckBox
      // 
      this.mIsEnumCheckBox.Location = new System.Drawing.Point(17, 17);
      this.mIsEnumCheckBox.Name = "mIsEnumCheckBox";
      this.mIsEnumCheckBox.Size = new System.Drawing.Size(145, 23);
      this.mIsEnumCheckBox.TabIndex = 4;
      this.mIsEnumCheckBox.Text = "Is this an Enum class";
      this.mToolTip.SetToolTip(this.mIsEnumCheckBox, "Checking this will cause enum instances to be generated for each row in this tabl" +
              "e");
      // 
      // mEnumIdColumnLabel
      // 
      this.mEnumIdColumnLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.mEnumIdColumnLabel.Location = new System.Drawing.Point(179, 47);
      this.mEnumIdColumnLabel.Name = "mEnumIdColumnLabel";
      this.mEnumIdColumnLabel.Size = new System.Drawing.Size(342, 22);
      this.mEnumIdColumnLabel.TabIndex = 1;
      this.mEnumIdColumnLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mEnumDescriptionColumnComboBox
      // 
      this.mEnumDescriptionColumnComboBox.FormattingEnabled = true;
      this.mEnumDescriptionColumnComboBox.ItemHeight = 13;
      this.mEnumDescriptionColumnComboBox.Location = new System.Drawing.Point(179, 77);
      this.mEnumDescriptionColumnComboBox.Name = "mEnumDescriptionColumnComboBox";
      this.mEnumDescriptionColumnComboBox.Size = new System.Drawing.Size(342, 21);
      this.mEnumDescriptionColumnComboBox.TabIndex = 3;
      this.mToolTip.SetToolTip(this.mEnumDescriptionColumnComboBox, "Column that provides the enum name and description");
      // 
      // label3
      // 
      this.label3.Location = new System.Drawing.Point(17, 47);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(136, 22);
      this.label3.TabIndex = 0;
      this.label3.Text = "Id Column Name";
      this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // label10
      // 
      this.label10.Location = new System.Drawing.Point(17, 77);
      this.label10.Name = "label10";
      this.label10.Size = new System.Drawing.Size(145, 23);
      this.label10.TabIndex = 2;
      this.label10.Text = "Description Column Name";
      this.label10.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mParametersTabPage
      // 
      this.mParametersTabPage.Controls.Add(this.mParametersGridView);
      this.mParametersTabPage.Location = new System.Drawing.Point(4, 22);
      this.mParametersTabPage.Name = "mParametersTabPage";
      this.mParametersTabPage.Size = new System.Drawing.Size(671, 303);
      this.mParametersTabPage.TabIndex = 5;
      this.mParametersTabPage.Text = "Parameters";
      // 
      // mParametersGridView
      // 
      this.mParametersGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mParametersGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mParametersGridView.Location = new System.Drawing.Point(0, 0);
      this.mParametersGridView.Name = "mParametersGridView";
      this.mParametersGridView.Size = new System.Drawing.Size(671, 303);
      this.mParametersGridView.TabIndex = 0;
      // 
      // mClassPanel
      // 
      this.mClassPanel.Controls.Add(this.mSourceTypeLabel);
      this.mClassPanel.Controls.Add(this.mSourceNameDataLabel);
      this.mClassPanel.Controls.Add(this.mClassNameComboBox);
      this.mClassPanel.Controls.Add(this.mClassNameComboLabel);
      this.mClassPanel.Dock = System.Windows.Forms.DockStyle.Top;
      this.mClassPanel.Location = new System.Drawing.Point(3, 3);
      this.mClassPanel.Name = "mClassPanel";
      this.mClassPanel.Size = new System.Drawing.Size(690, 49);
      this.mClassPanel.TabIndex = 9;
      // 
      // mSourceTypeLabel
      // 
      this.mSourceTypeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mSourceTypeLabel.Location = new System.Drawing.Point(300, 15);
      this.mSourceTypeLabel.Name = "mSourceTypeLabel";
      this.mSourceTypeLabel.Size = new System.Drawing.Size(96, 18);
      this.mSourceTypeLabel.TabIndex = 24;
      this.mSourceTypeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // mSourceNameDataLabel
      // 
      this.mSourceNameDataLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.mSourceNameDataLabel.BackColor = System.Drawing.SystemColors.ControlLight;
      this.mSourceNameDataLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.mSourceNameDataLabel.Location = new System.Drawing.Point(402, 16);
      this.mSourceNameDataLabel.Name = "mSourceNameDataLabel";
      this.mSourceNameDataLabel.Size = new System.Drawing.Size(258, 17);
      this.mSourceNameDataLabel.TabIndex = 23;
      this.mSourceNameDataLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mClassNameComboBox
      // 
      this.mClassNameComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.mClassNameComboBox.FormattingEnabled = true;
      this.mClassNameComboBox.Location = new System.Drawing.Point(82, 15);
      this.mClassNameComboBox.Name = "mClassNameComboBox";
      this.mClassNameComboBox.Size = new System.Drawing.Size(194, 21);
      this.mClassNameComboBox.TabIndex = 22;
      this.mToolTip.SetToolTip(this.mClassNameComboBox, "Pick class to review");
      // 
      // mClassNameComboLabel
      // 
      this.mClassNameComboLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.mClassNameComboLabel.Location = new System.Drawing.Point(9, 16);
      this.mClassNameComboLabel.Name = "mClassNameComboLabel";
      this.mClassNameComboLabel.Size = new System.Drawing.Size(74, 17);
      this.mClassNameComboLabel.TabIndex = 21;
      this.mClassNameComboLabel.Text = "Class Name";
      this.mClassNameComboLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // mOpenFileDialog
      // 
      this.mOpenFileDialog.ShowHelp = true;
      // 
      // mSaveFileDialog
      // 
      this.mSaveFileDialog.DefaultExt = "orm";
      this.mSaveFileDialog.FileName = "Mappings.orm";
      // 
      // mToolStrip
      // 
      this.mToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mNewTsButton,
            this.mOpenTsButton,
            this.mSaveTsButton,
            this.toolStripSeparator1,
            this.mAddClassTsButton,
            this.mAddAbstractClassTsButton,
            this.mDeleteClassTsButton,
            this.toolStripSeparator2,
            this.mUndoClassTsButton,
            this.mUndoAllClassesTsButton,
            this.toolStripSeparator3,
            this.mEditRelationsTsButton,
            this.toolStripSeparator10,
            this.mLanguageLabel,
            this.mLanguageComboBox});
      this.mToolStrip.Location = new System.Drawing.Point(0, 24);
      this.mToolStrip.Name = "mToolStrip";
      this.mToolStrip.Size = new System.Drawing.Size(704, 25);
      this.mToolStrip.TabIndex = 9;
      this.mToolStrip.Text = "mToolStrip";
      // 
      // mNewTsButton
      // 
      this.mNewTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mNewTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mNewTsButton.Image")));
      this.mNewTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mNewTsButton.Name = "mNewTsButton";
      this.mNewTsButton.Size = new System.Drawing.Size(23, 22);
      this.mNewTsButton.Text = "New mapping file";
      // 
      // mOpenTsButton
      // 
      this.mOpenTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mOpenTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mOpenTsButton.Image")));
      this.mOpenTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mOpenTsButton.Name = "mOpenTsButton";
      this.mOpenTsButton.Size = new System.Drawing.Size(23, 22);
      this.mOpenTsButton.Text = "Open existing mapping file";
      // 
      // mSaveTsButton
      // 
      this.mSaveTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mSaveTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mSaveTsButton.Image")));
      this.mSaveTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mSaveTsButton.Name = "mSaveTsButton";
      this.mSaveTsButton.Size = new System.Drawing.Size(23, 22);
      this.mSaveTsButton.Text = "Save";
      // 
      // toolStripSeparator1
      // 
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
      // 
      // mAddClassTsButton
      // 
      this.mAddClassTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mAddClassTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mAddClassTsButton.Image")));
      this.mAddClassTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mAddClassTsButton.Name = "mAddClassTsButton";
      this.mAddClassTsButton.Size = new System.Drawing.Size(23, 22);
      this.mAddClassTsButton.Text = "Add Classes";
      // 
      // mAddAbstractClassTsButton
      // 
      this.mAddAbstractClassTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mAddAbstractClassTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mAddAbstractClassTsButton.Image")));
      this.mAddAbstractClassTsButton.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mAddAbstractClassTsButton.Name = "mAddAbstractClassTsButton";
      this.mAddAbstractClassTsButton.Size = new System.Drawing.Size(23, 22);
      this.mAddAbstractClassTsButton.Text = "Add Abstract Class";
      // 
      // mDeleteClassTsButton
      // 
      this.mDeleteClassTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mDeleteClassTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mDeleteClassTsButton.Image")));
      this.mDeleteClassTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mDeleteClassTsButton.Name = "mDeleteClassTsButton";
      this.mDeleteClassTsButton.Size = new System.Drawing.Size(23, 22);
      this.mDeleteClassTsButton.Text = "Delete Class";
      this.mDeleteClassTsButton.ToolTipText = "Delete Selected Classes";
      // 
      // toolStripSeparator2
      // 
      this.toolStripSeparator2.Name = "toolStripSeparator2";
      this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
      // 
      // mUndoClassTsButton
      // 
      this.mUndoClassTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mUndoClassTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mUndoClassTsButton.Image")));
      this.mUndoClassTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mUndoClassTsButton.Name = "mUndoClassTsButton";
      this.mUndoClassTsButton.Size = new System.Drawing.Size(23, 22);
      this.mUndoClassTsButton.Text = "Undo";
      this.mUndoClassTsButton.ToolTipText = "Undo Selected Classes";
      // 
      // mUndoAllClassesTsButton
      // 
      this.mUndoAllClassesTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mUndoAllClassesTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mUndoAllClassesTsButton.Image")));
      this.mUndoAllClassesTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mUndoAllClassesTsButton.Name = "mUndoAllClassesTsButton";
      this.mUndoAllClassesTsButton.Size = new System.Drawing.Size(23, 22);
      this.mUndoAllClassesTsButton.Text = "Undo All";
      // 
      // toolStripSeparator3
      // 
      this.toolStripSeparator3.Name = "toolStripSeparator3";
      this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
      // 
      // mEditRelationsTsButton
      // 
      this.mEditRelationsTsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
      this.mEditRelationsTsButton.Image = ((System.Drawing.Image)(resources.GetObject("mEditRelationsTsButton.Image")));
      this.mEditRelationsTsButton.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mEditRelationsTsButton.Name = "mEditRelationsTsButton";
      this.mEditRelationsTsButton.Size = new System.Drawing.Size(23, 22);
      this.mEditRelationsTsButton.Text = "View Relations";
      // 
      // toolStripSeparator10
      // 
      this.toolStripSeparator10.Name = "toolStripSeparator10";
      this.toolStripSeparator10.Size = new System.Drawing.Size(6, 25);
      // 
      // mLanguageLabel
      // 
      this.mLanguageLabel.Name = "mLanguageLabel";
      this.mLanguageLabel.Size = new System.Drawing.Size(80, 22);
      this.mLanguageLabel.Text = ".NET Language";
      // 
      // mLanguageComboBox
      // 
      this.mLanguageComboBox.Name = "mLanguageComboBox";
      this.mLanguageComboBox.Size = new System.Drawing.Size(80, 25);
      this.mLanguageComboBox.ToolTipText = "The .NET language for generated class code.";
      // 
      // mMenuStrip
      // 
      this.mMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mFileMenuItem,
            this.mEditMenuItem,
            this.mViewMenuItem,
            this.optionsMenuItem1,
            this.helpToolStripMenuItem});
      this.mMenuStrip.Location = new System.Drawing.Point(0, 0);
      this.mMenuStrip.Name = "mMenuStrip";
      this.mMenuStrip.Size = new System.Drawing.Size(704, 24);
      this.mMenuStrip.TabIndex = 10;
      this.mMenuStrip.Text = "mMenuStrip";
      // 
      // mFileMenuItem
      // 
      this.mFileMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mNewMenuItem,
            this.mOpenMenuItem,
            this.toolStripSeparator4,
            this.mSaveMenuItem,
            this.mSaveAsMenuItem,
            this.toolStripSeparator5,
            this.mExitMenuItem});
      this.mFileMenuItem.Name = "mFileMenuItem";
      this.mFileMenuItem.Size = new System.Drawing.Size(35, 20);
      this.mFileMenuItem.Text = "&File";
      // 
      // mNewMenuItem
      // 
      this.mNewMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mNewMenuItem.Image")));
      this.mNewMenuItem.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mNewMenuItem.Name = "mNewMenuItem";
      this.mNewMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
      this.mNewMenuItem.Size = new System.Drawing.Size(163, 22);
      this.mNewMenuItem.Text = "&New";
      // 
      // mOpenMenuItem
      // 
      this.mOpenMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mOpenMenuItem.Image")));
      this.mOpenMenuItem.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mOpenMenuItem.Name = "mOpenMenuItem";
      this.mOpenMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O)));
      this.mOpenMenuItem.Size = new System.Drawing.Size(163, 22);
      this.mOpenMenuItem.Text = "&Open...";
      // 
      // toolStripSeparator4
      // 
      this.toolStripSeparator4.Name = "toolStripSeparator4";
      this.toolStripSeparator4.Size = new System.Drawing.Size(160, 6);
      // 
      // mSaveMenuItem
      // 
      this.mSaveMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mSaveMenuItem.Image")));
      this.mSaveMenuItem.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mSaveMenuItem.Name = "mSaveMenuItem";
      this.mSaveMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
      this.mSaveMenuItem.Size = new System.Drawing.Size(163, 22);
      this.mSaveMenuItem.Text = "&Save";
      // 
      // mSaveAsMenuItem
      // 
      this.mSaveAsMenuItem.Name = "mSaveAsMenuItem";
      this.mSaveAsMenuItem.Size = new System.Drawing.Size(163, 22);
      this.mSaveAsMenuItem.Text = "Save &As...";
      // 
      // toolStripSeparator5
      // 
      this.toolStripSeparator5.Name = "toolStripSeparator5";
      this.toolStripSeparator5.Size = new System.Drawing.Size(160, 6);
      // 
      // mExitMenuItem
      // 
      this.mExitMenuItem.Name = "mExitMenuItem";
      this.mExitMenuItem.Size = new System.Drawing.Size(163, 22);
      this.mExitMenuItem.Text = "E&xit";
      // 
      // mEditMenuItem
      // 
      this.mEditMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mAddClassMenuItem,
            this.mAddAbstractClassMenuItem,
            this.mDeleteClassMenuItem,
            this.mUndoClassMenuItem,
            this.mUndoAllClassesMenuItem,
            this.toolStripSeparator17,
            this.mCopyPropertiesMenuItem,
            this.mPastePropertiesMenuItem,
            this.mCutPropertiesMenuItem,
            this.toolStripSeparator7,
            this.mPropertyNameToDbNameMenuItem,
            this.mPropertyNameToPascalCaseMenuItem,
            this.mPropertyDatatypeSynchronizedMenuItem,
            this.mClassNameToDbNameMenuItem,
            this.mClassNameToPascalCaseMenuItem});
      this.mEditMenuItem.Name = "mEditMenuItem";
      this.mEditMenuItem.ShowShortcutKeys = false;
      this.mEditMenuItem.Size = new System.Drawing.Size(37, 20);
      this.mEditMenuItem.Text = "&Edit";
      // 
      // mAddClassMenuItem
      // 
      this.mAddClassMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mAddClassMenuItem.Image")));
      this.mAddClassMenuItem.ImageTransparentColor = System.Drawing.Color.Magenta;
      this.mAddClassMenuItem.Name = "mAddClassMenuItem";
      this.mAddClassMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mAddClassMenuItem.Text = "&Add Class...";
      // 
      // mAddAbstractClassMenuItem
      // 
      this.mAddAbstractClassMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mAddAbstractClassMenuItem.Image")));
      this.mAddAbstractClassMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mAddAbstractClassMenuItem.Name = "mAddAbstractClassMenuItem";
      this.mAddAbstractClassMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mAddAbstractClassMenuItem.Text = "Add Abstract Class...";
      // 
      // mDeleteClassMenuItem
      // 
      this.mDeleteClassMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mDeleteClassMenuItem.Image")));
      this.mDeleteClassMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mDeleteClassMenuItem.Name = "mDeleteClassMenuItem";
      this.mDeleteClassMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mDeleteClassMenuItem.Text = "&Delete Selected Classes";
      // 
      // mUndoClassMenuItem
      // 
      this.mUndoClassMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mUndoClassMenuItem.Image")));
      this.mUndoClassMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mUndoClassMenuItem.Name = "mUndoClassMenuItem";
      this.mUndoClassMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mUndoClassMenuItem.Text = "&Undo Selected Classes";
      this.mUndoClassMenuItem.ToolTipText = "Undo changes to the selected classes including their relations.";
      // 
      // mUndoAllClassesMenuItem
      // 
      this.mUndoAllClassesMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mUndoAllClassesMenuItem.Image")));
      this.mUndoAllClassesMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mUndoAllClassesMenuItem.Name = "mUndoAllClassesMenuItem";
      this.mUndoAllClassesMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mUndoAllClassesMenuItem.Text = "Undo All Classes";
      this.mUndoAllClassesMenuItem.ToolTipText = "Undo all changes to classes and relations since the last save.";
      // 
      // toolStripSeparator17
      // 
      this.toolStripSeparator17.Name = "toolStripSeparator17";
      this.toolStripSeparator17.Size = new System.Drawing.Size(333, 6);
      // 
      // mCopyPropertiesMenuItem
      // 
      this.mCopyPropertiesMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mCopyPropertiesMenuItem.Image")));
      this.mCopyPropertiesMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mCopyPropertiesMenuItem.Name = "mCopyPropertiesMenuItem";
      this.mCopyPropertiesMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mCopyPropertiesMenuItem.Text = "Copy Selected Properties";
      this.mCopyPropertiesMenuItem.ToolTipText = "Copy the properties to the clipboard for pasting into an Abstract class.";
      // 
      // mPastePropertiesMenuItem
      // 
      this.mPastePropertiesMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mPastePropertiesMenuItem.Image")));
      this.mPastePropertiesMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mPastePropertiesMenuItem.Name = "mPastePropertiesMenuItem";
      this.mPastePropertiesMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mPastePropertiesMenuItem.Text = "&Paste Selected Properties";
      this.mPastePropertiesMenuItem.ToolTipText = "Paste the properties on the clipboard into this Abstract class.";
      // 
      // mCutPropertiesMenuItem
      // 
      this.mCutPropertiesMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("mCutPropertiesMenuItem.Image")));
      this.mCutPropertiesMenuItem.ImageTransparentColor = System.Drawing.Color.Fuchsia;
      this.mCutPropertiesMenuItem.Name = "mCutPropertiesMenuItem";
      this.mCutPropertiesMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mCutPropertiesMenuItem.Text = "Cut Selected Properties";
      this.mCutPropertiesMenuItem.ToolTipText = "Cut the properties to the clipboard for pasting into an Abstract class.";
      // 
      // toolStripSeparator7
      // 
      this.toolStripSeparator7.Name = "toolStripSeparator7";
      this.toolStripSeparator7.Size = new System.Drawing.Size(333, 6);
      // 
      // mPropertyNameToDbNameMenuItem
      // 
      this.mPropertyNameToDbNameMenuItem.Name = "mPropertyNameToDbNameMenuItem";
      this.mPropertyNameToDbNameMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mPropertyNameToDbNameMenuItem.Text = "Convert property name to data source column name";
      this.mPropertyNameToDbNameMenuItem.ToolTipText = "Ensure the property name is the same as its data source column name.";
      // 
      // mPropertyNameToPascalCaseMenuItem
      // 
      this.mPropertyNameToPascalCaseMenuItem.Name = "mPropertyNameToPascalCaseMenuItem";
      this.mPropertyNameToPascalCaseMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mPropertyNameToPascalCaseMenuItem.Text = "Convert property name to \'Pascal\' case";
      this.mPropertyNameToPascalCaseMenuItem.ToolTipText = "Make the 1st letter of every word in the property name a capital letter.";
      // 
      // mPropertyDatatypeSynchronizedMenuItem
      // 
      this.mPropertyDatatypeSynchronizedMenuItem.Name = "mPropertyDatatypeSynchronizedMenuItem";
      this.mPropertyDatatypeSynchronizedMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mPropertyDatatypeSynchronizedMenuItem.Text = "Synchronize Data Types";
      this.mPropertyDatatypeSynchronizedMenuItem.ToolTipText = "Synchronize the data types of the property and data source";
      // 
      // mClassNameToDbNameMenuItem
      // 
      this.mClassNameToDbNameMenuItem.Name = "mClassNameToDbNameMenuItem";
      this.mClassNameToDbNameMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mClassNameToDbNameMenuItem.Text = "Convert class name to data source name";
      // 
      // mClassNameToPascalCaseMenuItem
      // 
      this.mClassNameToPascalCaseMenuItem.Name = "mClassNameToPascalCaseMenuItem";
      this.mClassNameToPascalCaseMenuItem.Size = new System.Drawing.Size(336, 22);
      this.mClassNameToPascalCaseMenuItem.Text = "Convert class name to \'Pascal\' case";
      this.mClassNameToPascalCaseMenuItem.ToolTipText = "Make the 1st letter of every word in the Class name a capital letter.";
      // 
      // mViewMenuItem
      // 
      this.mViewMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mEditRelationsMenuItem,
            this.toolStripSeparator8,
            this.mRefreshDatabaseMenuItem});
      this.mViewMenuItem.Name = "mViewMenuItem";
      this.mViewMenuItem.Size = new System.Drawing.Size(41, 20);
      this.mViewMenuItem.Text = "&View";
      // 
      // mEditRelationsMenuItem
      // 
      this.mEditRelationsMenuItem.Name = "mEditRelationsMenuItem";
      this.mEditRelationsMenuItem.Size = new System.Drawing.Size(253, 22);
      this.mEditRelationsMenuItem.Text = "&Relations...";
      this.mEditRelationsMenuItem.ToolTipText = "Add and modify relations between classes.";
      // 
      // toolStripSeparator8
      // 
      this.toolStripSeparator8.Name = "toolStripSeparator8";
      this.toolStripSeparator8.Size = new System.Drawing.Size(250, 6);
      // 
      // mRefreshDatabaseMenuItem
      // 
      this.mRefreshDatabaseMenuItem.Name = "mRefreshDatabaseMenuItem";
      this.mRefreshDatabaseMenuItem.Size = new System.Drawing.Size(253, 22);
      this.mRefreshDatabaseMenuItem.Text = "Refresh connection for current key";
      // 
      // optionsMenuItem1
      // 
      this.optionsMenuItem1.CheckOnClick = true;
      this.optionsMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mDatabaseSchemaOptionsMenuItem,
            this.mUsePreferredSchemaDiscoveryMenuItem,
            this.toolStripSeparator9,
            this.mUseGenericsMenuItem,
            this.mUsePascalCasingMenuItem,
            this.toolStripSeparator6,
            this.mShowSystemObjectsMenuItem,
            this.toolStripSeparator13,
            this.mVerificationOptionsToolStripMenuItem,
            this.toolStripSeparator12,
            this.mEnableWebPublishingToolStripMenuItem,
            this.toolStripSeparator11,
            this.mGenerateAfterSaveMenuItem,
            this.mGenerateAppHelperMenuItem,
            this.mGenerateAllFilesToolStripMenuItem});
      this.optionsMenuItem1.Name = "optionsMenuItem1";
      this.optionsMenuItem1.Size = new System.Drawing.Size(56, 20);
      this.optionsMenuItem1.Text = "&Options";
      // 
      // mDatabaseSchemaOptionsMenuItem
      // 
      this.mDatabaseSchemaOptionsMenuItem.Name = "mDatabaseSchemaOptionsMenuItem";
      this.mDatabaseSchemaOptionsMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mDatabaseSchemaOptionsMenuItem.Text = "Data Source Schema Options...";
      this.mDatabaseSchemaOptionsMenuItem.ToolTipText = "Decide how the Object Mapper applies information gleaned from the data source sch" +
          "ema.";
      // 
      // mUsePreferredSchemaDiscoveryMenuItem
      // 
      this.mUsePreferredSchemaDiscoveryMenuItem.Checked = true;
      this.mUsePreferredSchemaDiscoveryMenuItem.CheckOnClick = true;
      this.mUsePreferredSchemaDiscoveryMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mUsePreferredSchemaDiscoveryMenuItem.Name = "mUsePreferredSchemaDiscoveryMenuItem";
      this.mUsePreferredSchemaDiscoveryMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mUsePreferredSchemaDiscoveryMenuItem.Text = "Use Preferred Schema Discovery";
      this.mUsePreferredSchemaDiscoveryMenuItem.ToolTipText = "Use best performing schema discovery methods when available";
      // 
      // toolStripSeparator9
      // 
      this.toolStripSeparator9.Name = "toolStripSeparator9";
      this.toolStripSeparator9.Size = new System.Drawing.Size(239, 6);
      // 
      // mUseGenericsMenuItem
      // 
      this.mUseGenericsMenuItem.Name = "mUseGenericsMenuItem";
      this.mUseGenericsMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mUseGenericsMenuItem.Text = "Use Generics";
      this.mUseGenericsMenuItem.ToolTipText = "Generate code with the .Net 2.0 generic signatures.";
      // 
      // mUsePascalCasingMenuItem
      // 
      this.mUsePascalCasingMenuItem.Checked = true;
      this.mUsePascalCasingMenuItem.CheckOnClick = true;
      this.mUsePascalCasingMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mUsePascalCasingMenuItem.Name = "mUsePascalCasingMenuItem";
      this.mUsePascalCasingMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mUsePascalCasingMenuItem.Text = "Use \'Pascal\' casing";
      this.mUsePascalCasingMenuItem.ToolTipText = "Pascal casing makes the 1st letter of every word a capital letter.";
      // 
      // toolStripSeparator6
      // 
      this.toolStripSeparator6.Name = "toolStripSeparator6";
      this.toolStripSeparator6.Size = new System.Drawing.Size(239, 6);
      // 
      // mShowSystemObjectsMenuItem
      // 
      this.mShowSystemObjectsMenuItem.Name = "mShowSystemObjectsMenuItem";
      this.mShowSystemObjectsMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mShowSystemObjectsMenuItem.Text = "Show System Objects";
      this.mShowSystemObjectsMenuItem.ToolTipText = "Show system tables, views, and stored procedures";
      // 
      // toolStripSeparator13
      // 
      this.toolStripSeparator13.Name = "toolStripSeparator13";
      this.toolStripSeparator13.Size = new System.Drawing.Size(239, 6);
      // 
      // mVerificationOptionsToolStripMenuItem
      // 
      this.mVerificationOptionsToolStripMenuItem.Name = "mVerificationOptionsToolStripMenuItem";
      this.mVerificationOptionsToolStripMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mVerificationOptionsToolStripMenuItem.Text = "Verification Options...";
      // 
      // toolStripSeparator12
      // 
      this.toolStripSeparator12.Name = "toolStripSeparator12";
      this.toolStripSeparator12.Size = new System.Drawing.Size(239, 6);
      // 
      // mEnableWebPublishingToolStripMenuItem
      // 
      this.mEnableWebPublishingToolStripMenuItem.Name = "mEnableWebPublishingToolStripMenuItem";
      this.mEnableWebPublishingToolStripMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mEnableWebPublishingToolStripMenuItem.Text = "Web Publishing Options...";
      this.mEnableWebPublishingToolStripMenuItem.ToolTipText = "Allow classes to be available via an ASMX web service or WCF service";
      // 
      // toolStripSeparator11
      // 
      this.toolStripSeparator11.Name = "toolStripSeparator11";
      this.toolStripSeparator11.Size = new System.Drawing.Size(239, 6);
      // 
      // mGenerateAfterSaveMenuItem
      // 
      this.mGenerateAfterSaveMenuItem.Checked = true;
      this.mGenerateAfterSaveMenuItem.CheckOnClick = true;
      this.mGenerateAfterSaveMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mGenerateAfterSaveMenuItem.Name = "mGenerateAfterSaveMenuItem";
      this.mGenerateAfterSaveMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mGenerateAfterSaveMenuItem.Text = "&Generate After Save";
      this.mGenerateAfterSaveMenuItem.ToolTipText = "Generate entity class code immediately after saving the object map.";
      // 
      // mGenerateAppHelperMenuItem
      // 
      this.mGenerateAppHelperMenuItem.Checked = true;
      this.mGenerateAppHelperMenuItem.CheckOnClick = true;
      this.mGenerateAppHelperMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
      this.mGenerateAppHelperMenuItem.Name = "mGenerateAppHelperMenuItem";
      this.mGenerateAppHelperMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mGenerateAppHelperMenuItem.Text = "Generate AppHelper Assembly";
      this.mGenerateAppHelperMenuItem.ToolTipText = "Ensure the AppHelper project exists and contains an FensaFen.ibconfig";
      // 
      // mGenerateAllFilesToolStripMenuItem
      // 
      this.mGenerateAllFilesToolStripMenuItem.CheckOnClick = true;
      this.mGenerateAllFilesToolStripMenuItem.Name = "mGenerateAllFilesToolStripMenuItem";
      this.mGenerateAllFilesToolStripMenuItem.Size = new System.Drawing.Size(242, 22);
      this.mGenerateAllFilesToolStripMenuItem.Text = "Generate All Files";
      this.mGenerateAllFilesToolStripMenuItem.ToolTipText = "Generate files for both modified and unmodified classes";
      // 
      // helpToolStripMenuItem
      // 
      this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mHelpContentsMenuItem,
            this.mHelpIndexMenuItem,
            this.mHelpSearchMenuItem,
            this.toolStripSeparator16,
            this.mHelpAboutMenuItem});
      this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
      this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
      this.helpToolStripMenuItem.Text = "&Help";
      // 
      // mHelpContentsMenuItem
      // 
      this.mHelpContentsMenuItem.Name = "mHelpContentsMenuItem";
      this.mHelpContentsMenuItem.Size = new System.Drawing.Size(129, 22);
      this.mHelpContentsMenuItem.Text = "&Contents";
      // 
      // mHelpIndexMenuItem
      // 
      this.mHelpIndexMenuItem.Name = "mHelpIndexMenuItem";
      this.mHelpIndexMenuItem.Size = new System.Drawing.Size(129, 22);
      this.mHelpIndexMenuItem.Text = "&Index";
      // 
      // mHelpSearchMenuItem
      // 
      this.mHelpSearchMenuItem.Name = "mHelpSearchMenuItem";
      this.mHelpSearchMenuItem.Size = new System.Drawing.Size(129, 22);
      this.mHelpSearchMenuItem.Text = "&Search";
      // 
      // toolStripSeparator16
      // 
      this.toolStripSeparator16.Name = "toolStripSeparator16";
      this.toolStripSeparator16.Size = new System.Drawing.Size(126, 6);
      // 
      // mHelpAboutMenuItem
      // 
      this.mHelpAboutMenuItem.Name = "mHelpAboutMenuItem";
      this.mHelpAboutMenuItem.Size = new System.Drawing.Size(129, 22);
      this.mHelpAboutMenuItem.Text = "&About...";
      // 
      // mStatusStrip
      // 
      this.mStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mMessageStatusLabel,
            this.mToolStripStatusLabel});
      this.mStatusStrip.Location = new System.Drawing.Point(0, 476);
      this.mStatusStrip.Name = "mStatusStrip";
      this.mStatusStrip.Size = new System.Drawing.Size(704, 22);
      this.mStatusStrip.TabIndex = 13;
      this.mStatusStrip.Text = "statusStrip1";
      // 
      // mMessageStatusLabel
      // 
      this.mMessageStatusLabel.Name = "mMessageStatusLabel";
      this.mMessageStatusLabel.Size = new System.Drawing.Size(53, 17);
      this.mMessageStatusLabel.Text = "Message:";
      // 
      // mToolStripStatusLabel
      // 
      this.mToolStripStatusLabel.Name = "mToolStripStatusLabel";
      this.mToolStripStatusLabel.Size = new System.Drawing.Size(0, 17);
      // 
      // mContextMenuStrip
      // 
      this.mContextMenuStrip.Name = "mContextMenuStrip";
      this.mContextMenuStrip.Size = new System.Drawing.Size(61, 4);
      // 
      // EntityGeneratorDialog
      // 
      this.ClientSize = new System.Drawing.Size(704, 498);
      this.Controls.Add(this.mTopPanel);
      this.Controls.Add(this.mToolStrip);
      this.Controls.Add(this.mMenuStrip);
      this.Controls.Add(this.mStatusStrip);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MainMenuStrip = this.mMenuStrip;
      this.MinimumSize = new System.Drawing.Size(596, 480);
      this.Name = "EntityGeneratorDialog";
      this.mTopPanel.ResumeLayout(false);
      this.mMainTabControl.ResumeLayout(false);
      this.mClassesTabPage.ResumeLayout(false);
      this.mSplitContainer.Panel1.ResumeLayout(false);
      this.mSplitContainer.Panel1.PerformLayout();
      this.mSplitContainer.Panel2.ResumeLayout(false);
      this.mSplitContainer.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mDataSourceGridView)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.mClassesGridView)).EndInit();
      this.panel3.ResumeLayout(false);
      this.panel3.PerformLayout();
      this.mClassDetailTabPage.ResumeLayout(false);
      this.mClassTabControl.ResumeLayout(false);
      this.mClassTabPage.ResumeLayout(false);
      this.mClassTabPage.PerformLayout();
      this.mPropertiesTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mAbstractPropertiesGridView)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.mPropertiesGridView)).EndInit();
      this.mRelationPropertiesTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mRelationPropertiesGridView)).EndInit();
      this.mEnumsTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mEnumsGridView)).EndInit();
      this.panel1.ResumeLayout(false);
      this.mParametersTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mParametersGridView)).EndInit();
      this.mClassPanel.ResumeLayout(false);
      this.mToolStrip.ResumeLayout(false);
      this.mToolStrip.PerformLayout();
      this.mMenuStrip.ResumeLayout(false);
      this.mMenuStrip.PerformLayout();
      this.mStatusStrip.ResumeLayout(false);
      this.mStatusStrip.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
