/*
 * Runs the main window around a single DeployInfo. Its simple properties are bound to the form's
 * controls, and its file list is bound to the grid. Button clicks and build-type changes go into
 * DeployInfo setters or Deploy. Each PropertyChanged from DeployInfo calls UpdateUI, which redraws
 * errors, status, grid and warnings from the model's state. The constructor order matters:
 * controls must exist before binding, and mDeployInfo must exist before events are hooked and
 * UpdateUI reads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace FensaFen.DevTools.DeploymentTester {
  public partial class MainForm : Form {

    /// <summary>
    /// Windows Forms and the folder browser dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main() {
      Application.Run(new MainForm());
    }

    public MainForm() {
      InitializeComponent();
      InitializeBinding();
      InitializeEvents();
      UpdateUI();
    }

    /// <summary>
    /// The DeployInfo constructor has already run Check, so the bound controls start from its
    /// initial Message and Ok state.
    /// </summary>
    private void InitializeBinding() {
      mDeployInfo = new DeployInfo();
      var bindSrc = new BindingSource(){ DataSource = mDeployInfo };

      AddBinding(mSourcePathTextBox, "Text", bindSrc, "SourcePath");
      AddBinding(mProjectLanguageTextBox, "Text", bindSrc, "ProjectLanguageDescription");
      // The combo's text is bound to the enum, and its items are the boxed BuildType values, so
      // the text shows "Debug" or "Release" and SelectedItem casts back to BuildType.
      AddBinding(mBuildTypeComboBox, "Text", bindSrc, "BuildType");
      mBuildTypeComboBox.Items.AddRange(Enum.GetValues(typeof(BuildType)).Cast<object>().ToArray());
      AddBinding(mBuildPathTextBox, "Text", bindSrc, "BuildPath");
      AddBinding(mServerPathTextBox, "Text", bindSrc, "ServerPath");
      AddBinding(mServerClearCheckBox, "Checked", bindSrc, "ClearBeforeDeployServer");
      AddBinding(mClientPathTextBox, "Text", bindSrc, "ClientPath");
      AddBinding(mClientClearCheckBox, "Checked", bindSrc, "ClearBeforeDeployClient");
      // All the path, clear and action controls are enabled only while Ok is true, so Deploy and
      // Launch cannot be clicked until Check has found the project and its build output.
      AddBinding(mServerPathTextBox, "Enabled", bindSrc, "Ok");
      AddBinding(mClientPathTextBox, "Enabled", bindSrc, "Ok");
      AddBinding(mServerPathButton, "Enabled", bindSrc, "Ok");
      AddBinding(mClientPathButton, "Enabled", bindSrc, "Ok");
      AddBinding(mDeployButton, "Enabled", bindSrc, "Ok");
      AddBinding(mLaunchButton, "Enabled", bindSrc, "Ok");
      AddBinding(mClientClearCheckBox, "Enabled", bindSrc, "Ok");
      AddBinding(mServerClearCheckBox, "Enabled", bindSrc, "Ok");

      // The two checkbox columns write straight back to each FileNameInfo, and Deploy reads those
      // flags to choose which files go to the server and which to the client.
      AddColumn("IncludeOnClient", "Client", typeof(bool));
      AddColumn("IncludeOnServer", "Server", typeof(bool));

      var column4 = AddColumn("FileName", "File Name", typeof(string));
      column4.ReadOnly = true;

      // The grid's source is the same BindingList that Check clears and refills, so it follows
      // each re-check without being rebound.
      var bindSrc2 = new BindingSource(mDeployInfo.FileNameList, string.Empty);

      // With auto-generation off, only the three columns added above appear.
      mDataGridView.AutoGenerateColumns = false;
      mDataGridView.DataSource = bindSrc2;

      InitializeGridView(mDataGridView);

    }

    private Binding AddBinding(Control control, string propertyName, object dataSource, string dataMember) {
      return control.DataBindings.Add(propertyName, dataSource, dataMember);
    }

    /// <summary>
    /// A bool column gets a checkbox column and any other type gets a text column; each column is
    /// added to mDataGridView whatever the caller binds.
    /// </summary>
    private DataGridViewColumn AddColumn(string propertyName, string headerText, Type dataType) {
      DataGridViewColumn column;

      if (dataType == typeof(bool)) {
        column = new DataGridViewCheckBoxColumn();
      }
      else {
        column = new DataGridViewTextBoxColumn();
      }

      column.DataPropertyName = propertyName;
      column.HeaderText = headerText;
      column.ValueType = dataType;
      column.Resizable = DataGridViewTriState.True;
      column.SortMode = DataGridViewColumnSortMode.Automatic;

      mDataGridView.Columns.Add(column);
      return column;
    }
    private void InitializeGridView(DataGridView pGridView) {
      pGridView.ScrollBars = ScrollBars.Both;
      pGridView.AllowUserToAddRows = false;
      pGridView.AllowUserToDeleteRows = false;
      pGridView.AllowUserToResizeRows = false;
      pGridView.AllowUserToOrderColumns = true;
      pGridView.AllowUserToResizeColumns = true;

      pGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }

    private void InitializeEvents() {

      mDeployInfo.PropertyChanged += DeployInfoPropertyChangedHandler;

      mSourcePathTextBox.TextChanged += SourcePathChangedHandler;
      mClientPathTextBox.TextChanged += ClientPathChangedHandler;
      mServerPathTextBox.TextChanged += ServerPathChangedHandler;

      mSourcePathButton.Click += SourcePathButtonClickHandler;

      mBuildTypeComboBox.SelectedIndexChanged += BuildTypeComboChangedHandler;

      mClientPathButton.Click += ClientPathButtonClickHandler;
      mServerPathButton.Click += ServerPathButtonClickHandler;

      mDeployButton.Click += DeployButtonClickHandler;
      mLaunchButton.Click += LaunchButtonClickHandler;
    }

    /// <summary>
    /// Both error marks are cleared first so an old error does not stay after the state changes. A
    /// Visual Basic project fails with ErrorType Other, so the language test is what puts that
    /// message on the source path. An empty source path has ErrorType None and shows its prompt
    /// only in the status bar.
    /// </summary>
    private void UpdateUI() {

      mErrorProvider.SetError(mSourcePathTextBox, "");
      mErrorProvider.SetError(mBuildTypeComboBox, "");

      if (!mDeployInfo.Ok) {

        if (mDeployInfo.ErrorType == ErrorType.InvalidSourcePath ||
          mDeployInfo.ErrorType == ErrorType.NoProjectFileFound ||
          mDeployInfo.DotNetLanguage == DotNetLanguage.VB) {
          mErrorProvider.SetError(mSourcePathTextBox, mDeployInfo.Message);
        }
        else if (mDeployInfo.ErrorType == ErrorType.InvalidBuildPath) {
          mErrorProvider.SetError(mBuildTypeComboBox, mDeployInfo.Message);
        }
      }
      mStatusText.Text = mDeployInfo.Message;
      ((BindingSource)mDataGridView.DataSource).CurrencyManager.Refresh();
      mDataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);

      // Warnings is non-empty only after a Deploy that sent no files to one side; any later
      // property change clears it.
      if (mDeployInfo.Warnings.Length > 0) {
        MessageBox.Show(this, mDeployInfo.Warnings, "Warnings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>
    /// On cancel the old path comes back, and the setter's equality check then raises no change.
    /// The user can pick only folders that already exist.
    /// </summary>
    public string AskPath(string pSelectedPath) {
      var dialog = new FolderBrowserDialog();
      dialog.ShowNewFolderButton = false;
      dialog.SelectedPath = pSelectedPath;
      var result = dialog.ShowDialog(this);
      if (result == DialogResult.OK) {
        return dialog.SelectedPath;
      }
      
      return pSelectedPath;
    }

    private void DeployInfoPropertyChangedHandler(Object pSender, PropertyChangedEventArgs pArgs) {
      UpdateUI();
    }

    private void SourcePathButtonClickHandler(object sender, EventArgs e) {
      mDeployInfo.SourcePath = AskPath(mDeployInfo.SourcePath);
    }

    /// <summary>
    /// While the typed text differs from the model, the tooltip shows the typed text.
    /// </summary>
    private void SourcePathChangedHandler(Object pSender, EventArgs pArgs) {
      if (mDeployInfo.SourcePath == mSourcePathTextBox.Text) {
        return;
      }
      mToolTip.SetToolTip(mSourcePathTextBox, mSourcePathTextBox.Text);
    }

    private void BuildTypeComboChangedHandler(Object pSender, EventArgs pArgs) {
      mDeployInfo.BuildType = (BuildType)mBuildTypeComboBox.SelectedItem;
    }

    private void ClientPathButtonClickHandler(object sender, EventArgs e) {
      mDeployInfo.ClientPath = AskPath(mDeployInfo.ClientPath);
    }

    private void ClientPathChangedHandler(object sender, EventArgs e) {
      mToolTip.SetToolTip(mClientPathTextBox, mClientPathTextBox.Text);
    }

    private void ServerPathButtonClickHandler(object sender, EventArgs e) {
      mDeployInfo.ServerPath = AskPath(mDeployInfo.ServerPath);
    }

    private void ServerPathChangedHandler(object sender, EventArgs e) {
      mToolTip.SetToolTip(mServerPathTextBox, mServerPathTextBox.Text);
    }

    /// <summary>
    /// Deploy throws when Ok is false, when either deployment path is empty, or on a copy failure.
    /// Every exception ends in an error box, and the wait cursor is reset on both paths.
    /// </summary>
    private void DeployButtonClickHandler(Object pSender, EventArgs pArgs) {
      try {
        Application.UseWaitCursor = true;
        mDeployInfo.Deploy();
        Application.UseWaitCursor = false;
        UpdateUI();
      }
      catch (Exception ex) {
        Application.UseWaitCursor = false;
        MessageBox.Show(this, ex.Message, "Unable to deploy", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Launching needs both deployment folders to exist. The client folder is checked first.
    /// </summary>
    private void LaunchButtonClickHandler(object sender, EventArgs e) {
      if (!System.IO.Directory.Exists(mDeployInfo.ClientPath)) {
        MessageBox.Show(this, "Client Path does not yet exist - You must 'Deploy' first");
        return;
      }
      if (!System.IO.Directory.Exists(mDeployInfo.ServerPath)) {
        MessageBox.Show(this, "Server Path does not yet exist - You must 'Deploy' first");
        return;
      }
      var dialog = new LaunchDialog(mDeployInfo.ClientPath, mDeployInfo.ServerPath);
      dialog.ShowDialog(this);
    }

  }

}
