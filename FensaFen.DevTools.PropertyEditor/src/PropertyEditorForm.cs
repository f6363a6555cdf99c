/*
 * Shows one FensaFenConfig in a PropertyGrid and reads and writes it through the config's own
 * serialization methods. At startup the form builds its controls, wires its events and creates a
 * default config, and Main then loads the file named by the first argument, if that file exists,
 * before the message loop runs. Every create, load and save refreshes the byte baseline in
 * mOriginalBytes. New, Open and closing the window compare a fresh serialization of the grid's
 * object with that baseline and ask before discarding edits. Toolbar buttons reuse their menu
 * items' handlers through mHandlerList.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.Util;
using FensaFen.UI.WinForms;

namespace FensaFen.DevTools.PropertyEditor {
  /// <summary>
  /// Main window that edits one FensaFenConfig in a property grid. Unsaved changes are found by
  /// comparing the object's current serialized bytes with a baseline taken on create, load and
  /// save.
  /// </summary>
  public class PropertyEditorForm : System.Windows.Forms.Form {
    /// <summary>
    /// Shared by the open and save dialogs; each label and pattern pair gives one choice, so three
    /// are offered.
    /// </summary>
    private const string FileFilter = "Properties files (*.ibconfig)|*.ibconfig|Application configuration files (*.config)|*.config|All files (*.*)|*.*";

    private System.Windows.Forms.StatusBar mStatusBar;
    private System.Windows.Forms.ToolBar mToolBar;
    private System.Windows.Forms.ToolBarButton mSep1;
    private System.Windows.Forms.ToolBarButton mNewButton;
    private System.Windows.Forms.ToolBarButton mOpenButton;
    private System.Windows.Forms.ToolBarButton mSaveButton;
    private System.Windows.Forms.SaveFileDialog mSaveFileDialog;
    private System.Windows.Forms.OpenFileDialog mOpenFileDialog;
    private System.Windows.Forms.ImageList mImageList;
    private System.Windows.Forms.MainMenu mMainMenu;
    private System.Windows.Forms.MenuItem mFileMenuItem;
    private System.Windows.Forms.MenuItem mNewMenuItem;
    private System.Windows.Forms.MenuItem mOpenMenuItem;
    private System.Windows.Forms.MenuItem mSaveMenuItem;
    private System.Windows.Forms.MenuItem mSaveAsMenuItem;
    private System.Windows.Forms.MenuItem mExitMenuItem;
    private System.Windows.Forms.MenuItem menuItem1;
    private System.Windows.Forms.PropertyGrid mPropertyGrid;

    /// <summary>
    /// Serialized form of the config as it was last created, loaded or saved; while it is null,
    /// HasChanged reports no change.
    /// </summary>
    private byte[] mOriginalBytes;
    private System.Windows.Forms.StatusBarPanel mMessagePanel;
    private System.Windows.Forms.MenuItem menuItem2;
    private System.Windows.Forms.ToolBarButton mSep2;
    private System.Windows.Forms.ToolBarButton mExpandAllButton;
    private System.Windows.Forms.ToolBarButton mCollapseAllButton;
    private System.Windows.Forms.MenuItem mViewMenuItem;
    private System.Windows.Forms.MenuItem mExpandAllMenuItem;
    private System.Windows.Forms.MenuItem mCollapseAllMenuItem;
    private System.Windows.Forms.MenuItem mSep3;
    private System.Windows.Forms.MenuItem mXmlMenuItem;

    /// <summary>
    /// Maps each toolbar button to the same EventHandler its menu item uses; buttons with no entry,
    /// such as separators, do nothing when clicked.
    /// </summary>
    private Hashtable mHandlerList = new Hashtable();
    /// <summary>
    /// Empty means the config has never been saved or loaded: Save then falls through to Save As,
    /// and the title shows "[new]".
    /// </summary>
    private string mCurrentFileName = string.Empty;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Order matters: the controls must exist before InitializeEvents attaches handlers to them and
    /// before CreateNew puts a config into the grid.
    /// </summary>
    public PropertyEditorForm() {
      //
      // Required for Windows Form Designer support
      //
      this.InitializeComponent();
      InitializeEvents();
      
      CreateNew();
    }    

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main(string[] pArgs) {
      PropertyEditorForm lPropertyEditor = new PropertyEditorForm();

      // Only the first argument is used; if that path does not exist, the form keeps the new
      // config without any message.
      if (pArgs != null &&
          pArgs.Length > 0 &&
          File.Exists(pArgs[0]))
        lPropertyEditor.LoadFromFile(pArgs[0]);
      Application.Run(lPropertyEditor);
    }

    /// <summary>
    /// Menu items get their handlers directly. Toolbar clicks all arrive through the single
    /// ToolBar.ButtonClick event, so the handlers are stored per button for
    /// ToolBarButtonClickedHandler. Save As and XML have menu entries only.
    /// </summary>
    private void InitializeEvents() {
      EventHandler lHandler = new EventHandler(this.ExitHandler);
      mExitMenuItem.Click += lHandler;
      CancelEventHandler lCancelHandler = new CancelEventHandler(this.ClosingHandler);
      this.Closing += lCancelHandler;
      lHandler = new EventHandler(this.CollapseAllHandler);
      mHandlerList[mCollapseAllButton] = lHandler;
      mCollapseAllMenuItem.Click += lHandler;
      lHandler = new EventHandler(this.ExpandAllHandler);
      mHandlerList[mExpandAllButton] = lHandler;
      mExpandAllMenuItem.Click += lHandler;
      lHandler = new EventHandler(this.NewFileHandler);
      mHandlerList[mNewButton] = lHandler;
      mNewMenuItem.Click += lHandler;
      lHandler = new EventHandler(this.OpenFileHandler);
      mHandlerList[mOpenButton] = lHandler;
      mOpenMenuItem.Click += lHandler;
      lHandler = new EventHandler(this.SaveFileHandler);
      mHandlerList[mSaveButton] = lHandler;
      mSaveMenuItem.Click += lHandler;
      lHandler = new EventHandler(this.SaveAsFileHandler);
      mSaveAsMenuItem.Click += lHandler;

      mPropertyGrid.LostFocus += new EventHandler(this.LostFocusHandler);
      mPropertyGrid.SelectedGridItemChanged += new SelectedGridItemChangedEventHandler(this.SelectedGridItemChangedHandler);
      mToolBar.ButtonClick += new ToolBarButtonClickEventHandler(this.ToolBarButtonClickedHandler);
      lHandler = new EventHandler(this.XmlViewHandler);
      mXmlMenuItem.Click += lHandler;
    }
      
    /// <summary>
    /// Resolves to the private Refresh declared below, which rebinds the grid so it redraws the
    /// config's current values.
    /// </summary>
    private void LostFocusHandler(object sender, EventArgs e) {
      this.Refresh();
    }

    private void SaveToFile(string pFileName) {
      using (new WaitCursor(this)) {
        SetMessage("Saving....");
        mCurrentFileName = pFileName;
        Current.SerializeToFile(mCurrentFileName);
        // The baseline is retaken after the file is written, so the config that was just saved
        // counts as unchanged.
        mOriginalBytes = Current.SerializeToByteArray();
        mPropertyGrid.Refresh();
        UpdateTitle();
        SetMessage("Saved");
      }
    }

    /// <summary>
    /// If loading throws, the user sees the message and the grid gets a fresh default config, so
    /// the previously shown config is replaced either way. The file name is recorded only after a
    /// successful load.
    /// </summary>
    private void LoadFromFile(string pFileName) {
      using (new WaitCursor(this)) {
        SetMessage("Loading....");
        try {
          Current = FensaFenConfig.DeserializeFromFile(pFileName);
          mCurrentFileName = pFileName;
          SetMessage("Loaded");
        }
        catch (Exception ex) {
          MessageBox.Show("Unable to load: " + pFileName + "\n" + ex.Message);
          CreateNew();
        }
        UpdateTitle();
      }
    }

    /// <summary>
    /// Replaces the grid's object with a default config and clears the file name; going through
    /// Current also resets the baseline.
    /// </summary>
    private void CreateNew() {
      using (new WaitCursor(this)) {
        SetMessage("Creating new " + DefaultFileName);
        Current = new FensaFenConfig();
        mCurrentFileName = String.Empty;
        UpdateTitle();
        SetMessage(String.Format("New {0} created", DefaultFileName));
      }
    }
    /// <summary>
    /// Setting this resets the baseline, so a freshly shown config never counts as changed. The
    /// value must not be null, since SerializeToByteArray is then called on it.
    /// </summary>
    private FensaFenConfig Current {
      // Yields null if the grid holds anything other than a FensaFenConfig.
      get { return mPropertyGrid.SelectedObject as FensaFenConfig; }
      set { mPropertyGrid.SelectedObject = value;
            // Expanding everything and then calling CollapseGrid leaves only the top-level
            // category of the selected item open.
            mPropertyGrid.ExpandAllGridItems();
            CollapseGrid();
            mOriginalBytes = value.SerializeToByteArray(); }
    }

    /// <summary>
    /// Setting SelectedObject directly, not through Current, rebuilds the grid but keeps the
    /// baseline, so pending edits still count as changes.
    /// </summary>
    private void Refresh() {
      mPropertyGrid.SelectedObject = Current;
    }

    /// <summary>
    /// For example, a file name of "a.ibconfig" gives the title "FensaFen.ibconfig Editor -
    /// a.ibconfig", and an empty name gives "FensaFen.ibconfig Editor - [new]".
    /// </summary>
    private void UpdateTitle() {
      if (mCurrentFileName.Length > 0) 
        this.Text = FormTitle + mCurrentFileName;
      else 
        this.Text = FormTitle + "[new]";
    }

    private void SetMessage(string pMessage) {
      mMessagePanel.Text = pMessage;
      // Pumps pending messages so the status text is painted before the caller continues with its
      // work on the UI thread.
      Application.DoEvents();
    }

    /// <summary>
    /// Serializes the grid's object and compares it byte for byte with the baseline. An edit that
    /// is later set back to its original value therefore counts as no change.
    /// </summary>
    private bool HasChanged() {
      if (mOriginalBytes == null) return false;

      FensaFenConfig lConfig = (FensaFenConfig) mPropertyGrid.SelectedObject;
      byte[] lBytes = lConfig.SerializeToByteArray();

      return !CollectionFns.Equals((ICollection) mOriginalBytes, (ICollection) lBytes);
    }

    /// <summary>
    /// Returns true when there is nothing to lose or the user answers Yes; callers abort their
    /// action on false.
    /// </summary>
    private bool LoseChanges() {
      if (!HasChanged()) return true;
      return MessageBox.Show(this, "This will cause any pending modifications to be lost\nDo you want to continue?",
        "Lose changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>
    /// Collapses every item, then climbs from the selected item to its ancestor just below the root
    /// and expands that ancestor. A property selected inside a category ends with only that
    /// category open. With no selection, everything stays collapsed.
    /// </summary>
    private void CollapseGrid() {
      mPropertyGrid.CollapseAllGridItems();
      GridItem lItem = mPropertyGrid.SelectedGridItem;
      if (lItem == null) return;
      while (lItem.Parent.GridItemType != GridItemType.Root) {
        lItem = lItem.Parent;
      }
      lItem.Expanded = true;
    }

    /// <summary>
    /// Exit goes through Close as well, so this one prompt guards both the menu command and the
    /// window's close box.
    /// </summary>
    private void ClosingHandler(System.Object pSender, System.ComponentModel.CancelEventArgs pArgs) {
      if (!LoseChanges())
        pArgs.Cancel = true;
    }

    private void ExitHandler(System.Object pSender, System.EventArgs pArgs) {
      this.Close();
    }
   
    private void CollapseAllHandler(System.Object pSender, System.EventArgs pArgs) {
      CollapseGrid();
    }

    private void ExpandAllHandler(System.Object pSender, System.EventArgs pArgs) {
      mPropertyGrid.ExpandAllGridItems();
    }

    private void NewFileHandler(System.Object pSender, System.EventArgs pArgs) {
      if (!LoseChanges()) return;
      CreateNew();
    }

    private void OpenFileHandler(System.Object pSender, System.EventArgs pArgs) {
      // The prompt comes before the dialog, so if the user then cancels the dialog the current
      // config stays as it is.
      if (!LoseChanges()) return;
      mOpenFileDialog.Filter = FileFilter;
      mOpenFileDialog.FileName = mCurrentFileName.Length > 0 ? mCurrentFileName : DefaultFileName;
      if (mOpenFileDialog.ShowDialog(this) != DialogResult.OK) return;
      LoadFromFile(mOpenFileDialog.FileName);
    }

    private void SelectedGridItemChangedHandler(System.Object pSender, System.Windows.Forms.SelectedGridItemChangedEventArgs pArgs) {
    }

    /// <summary>
    /// With no file name yet, the user is asked for a path through Save As.
    /// </summary>
    private void SaveFileHandler(System.Object pSender, System.EventArgs pArgs) {
      if (mCurrentFileName.Length == 0) {
        SaveAsFileHandler(pSender, pArgs);
        return; 
      }
      SaveToFile(mCurrentFileName);
    }

    private void SaveAsFileHandler(System.Object pSender, System.EventArgs pArgs) {
      mSaveFileDialog.Filter = FileFilter;
      mSaveFileDialog.FileName = mCurrentFileName.Length > 0 ? mCurrentFileName : DefaultFileName;
      // On cancel nothing is written and the file name and baseline stay unchanged.
      if (mSaveFileDialog.ShowDialog() != DialogResult.OK) return;
      SaveToFile(mSaveFileDialog.FileName);
    }

    private void ToolBarButtonClickedHandler(System.Object pSender, System.Windows.Forms.ToolBarButtonClickEventArgs pArgs) {
      // The sender and args are passed as null; none of the mapped handlers read them.
      EventHandler lHandler = mHandlerList[pArgs.Button] as EventHandler;
      lHandler?.Invoke(null, null);
    }

    /// <summary>
    /// Shows a modal, read-only text view of the current serialization; nothing typed there flows
    /// back into the config.
    /// </summary>
    private void XmlViewHandler(System.Object pSender, System.EventArgs pArgs) {
      var lForm = new XmlViewForm();
      lForm.Xml = Current.SerializeToString();
      lForm.ShowDialog();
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
      this.components = new System.ComponentModel.Container();
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyEditorForm));
      this.mStatusBar = new System.Windows.Forms.StatusBar();
      this.mMessagePanel = new System.Windows.Forms.StatusBarPanel();
      this.mToolBar = new System.Windows.Forms.ToolBar();
      this.mSep1 = new System.Windows.Forms.ToolBarButton();
      this.mNewButton = new System.Windows.Forms.ToolBarButton();
      this.mOpenButton = new System.Windows.Forms.ToolBarButton();
      this.mSaveButton = new System.Windows.Forms.ToolBarButton();
      this.mSep2 = new System.Windows.Forms.ToolBarButton();
      this.mExpandAllButton = new System.Windows.Forms.ToolBarButton();
      this.mCollapseAllButton = new System.Windows.Forms.ToolBarButton();
      this.mImageList = new System.Windows.Forms.ImageList(this.components);
      this.mSaveFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.mOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.mMainMenu = new System.Windows.Forms.MainMenu(this.components);
      this.mFileMenuItem = new System.Windows.Forms.MenuItem();
      this.mNewMenuItem = new System.Windows.Forms.MenuItem();
      this.mOpenMenuItem = new System.Windows.Forms.MenuItem();
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.mSaveMenuItem = new System.Windows.Forms.MenuItem();
      this.mSaveAsMenuItem = new System.Windows.Forms.MenuItem();
      this.menuItem2 = new System.Windows.Forms.MenuItem();
      this.mExitMenuItem = new System.Windows.Forms.MenuItem();
      this.mViewMenuItem = new System.Windows.Forms.MenuItem();
      this.mExpandAllMenuItem = new System.Windows.Forms.MenuItem();
      this.mCollapseAllMenuItem = new System.Windows.Forms.MenuItem();
      this.mSep3 = new System.Windows.Forms.MenuItem();
      this.mXmlMenuItem = new System.Windows.Forms.MenuItem();
      this.mPropertyGrid = new System.Windows.Forms.PropertyGrid();
      ((System.ComponentModel.ISupportInitialize)(this.mMessagePanel)).BeginInit();
      this.SuspendLayout();
      // 
      // mStatusBar
      // 
      this.mStatusBar.Location = new System.Drawing.Point(0, 345);
      this.mStatusBar.Name = "mStatusBar";
      this.mStatusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.mMessagePanel});
      this.mStatusBar.ShowPanels = true;
      this.mStatusBar.Size = new System.Drawing.Size(512, 24);
      this.mStatusBar.TabIndex = 2;
      // 
      // mMessagePanel
      // 
      this.mMessagePanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
      this.mMessagePanel.Name = "mMessagePanel";
      this.mMessagePanel.Width = 495;
      // 
      // mToolBar
      // 
      this.mToolBar.AutoSize = false;
      this.mToolBar.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.mToolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.mSep1,
            this.mNewButton,
            this.mOpenButton,
            this.mSaveButton,
            this.mSep2,
            this.mExpandAllButton,
            this.mCollapseAllButton});
      this.mToolBar.DropDownArrows = true;
      this.mToolBar.ImageList = this.mImageList;
      this.mToolBar.Location = new System.Drawing.Point(0, 0);
      this.mToolBar.Name = "mToolBar";
      this.mToolBar.ShowToolTips = true;
      this.mToolBar.Size = new System.Drawing.Size(512, 32);
      this.mToolBar.TabIndex = 4;
      // 
      // mSep1
      // 
      this.mSep1.Name = "mSep1";
      this.mSep1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
      // 
      // mNewButton
      // 
      this.mNewButton.ImageIndex = 11;
      this.mNewButton.Name = "mNewButton";
      this.mNewButton.Tag = "New";
      this.mNewButton.ToolTipText = "New";
      // 
      // mOpenButton
      // 
      this.mOpenButton.ImageIndex = 10;
      this.mOpenButton.Name = "mOpenButton";
      this.mOpenButton.Tag = "Open";
      this.mOpenButton.ToolTipText = "Open";
      // 
      // mSaveButton
      // 
      this.mSaveButton.ImageIndex = 12;
      this.mSaveButton.Name = "mSaveButton";
      this.mSaveButton.Tag = "Save";
      this.mSaveButton.ToolTipText = "Save";
      // 
      // mSep2
      // 
      this.mSep2.Name = "mSep2";
      this.mSep2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
      // 
      // mExpandAllButton
      // 
      this.mExpandAllButton.ImageIndex = 3;
      this.mExpandAllButton.Name = "mExpandAllButton";
      this.mExpandAllButton.ToolTipText = "Expand all";
      // 
      // mCollapseAllButton
      // 
      this.mCollapseAllButton.ImageIndex = 4;
      this.mCollapseAllButton.Name = "mCollapseAllButton";
      this.mCollapseAllButton.ToolTipText = "Collapse all";
      // 
      // mImageList
      // 
      this.mImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("mImageList.ImageStream")));
      this.mImageList.TransparentColor = System.Drawing.Color.White;
      this.mImageList.Images.SetKeyName(0, "");
      this.mImageList.Images.SetKeyName(1, "");
      this.mImageList.Images.SetKeyName(2, "");
      this.mImageList.Images.SetKeyName(3, "");
      this.mImageList.Images.SetKeyName(4, "");
      this.mImageList.Images.SetKeyName(5, "");
      this.mImageList.Images.SetKeyName(6, "");
      this.mImageList.Images.SetKeyName(7, "");
      this.mImageList.Images.SetKeyName(8, "");
      this.mImageList.Images.SetKeyName(9, "");
      this.mImageList.Images.SetKeyName(10, "");
      this.mImageList.Images.SetKeyName(11, "");
      this.mImageList.Images.SetKeyName(12, "");
      // 
      // mSaveFileDialog
      // 
      this.mSaveFileDialog.DefaultExt = "orm";
      this.mSaveFileDialog.FileName = "Mappings.orm";
      // 
      // mOpenFileDialog
      // 
      this.mOpenFileDialog.ShowHelp = true;
      // 
      // mMainMenu
      // 
      this.mMainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mFileMenuItem,
            this.mViewMenuItem});
      // 
      // mFileMenuItem
      // 
      this.mFileMenuItem.Index = 0;
      this.mFileMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mNewMenuItem,
            this.mOpenMenuItem,
            this.menuItem1,
            this.mSaveMenuItem,
            this.mSaveAsMenuItem,
            this.menuItem2,
            this.mExitMenuItem});
      this.mFileMenuItem.Text = "&File";
      // 
      // mNewMenuItem
      // 
      this.mNewMenuItem.Index = 0;
      this.mNewMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
      this.mNewMenuItem.Text = "&New";
      // 
      // mOpenMenuItem
      // 
      this.mOpenMenuItem.Index = 1;
      this.mOpenMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
      this.mOpenMenuItem.Text = "&Open...";
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 2;
      this.menuItem1.Text = "-";
      // 
      // mSaveMenuItem
      // 
      this.mSaveMenuItem.Index = 3;
      this.mSaveMenuItem.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
      this.mSaveMenuItem.Text = "&Save";
      // 
      // mSaveAsMenuItem
      // 
      this.mSaveAsMenuItem.Index = 4;
      this.mSaveAsMenuItem.Text = "Save &As";
      // 
      // menuItem2
      // 
      this.menuItem2.Index = 5;
      this.menuItem2.Text = "-";
      // 
      // mExitMenuItem
      // 
      this.mExitMenuItem.Index = 6;
      this.mExitMenuItem.Text = "E&xit";
      // 
      // mViewMenuItem
      // 
      this.mViewMenuItem.Index = 1;
      this.mViewMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mExpandAllMenuItem,
            this.mCollapseAllMenuItem,
            this.mSep3,
            this.mXmlMenuItem});
      this.mViewMenuItem.Text = "&View";
      // 
      // mExpandAllMenuItem
      // 
      this.mExpandAllMenuItem.Index = 0;
      this.mExpandAllMenuItem.Text = "&Expand all";
      // 
      // mCollapseAllMenuItem
      // 
      this.mCollapseAllMenuItem.Index = 1;
      this.mCollapseAllMenuItem.Text = "&Collapse all";
      // 
      // mSep3
      // 
      this.mSep3.Index = 2;
      this.mSep3.Text = "-";
      // 
      // mXmlMenuItem
      // 
      this.mXmlMenuItem.Index = 3;
      this.mXmlMenuItem.Text = "&XML";
      // 
      // mPropertyGrid
      // 
      this.mPropertyGrid.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mPropertyGrid.LineColor = System.Drawing.SystemColors.ScrollBar;
      this.mPropertyGrid.Location = new System.Drawing.Point(0, 32);
      this.mPropertyGrid.Name = "mPropertyGrid";
      this.mPropertyGrid.Size = new System.Drawing.Size(512, 313);
      this.mPropertyGrid.TabIndex = 5;
      this.mPropertyGrid.ToolbarVisible = false;
      // 
      // PropertyEditorForm
      // 
      this.ClientSize = new System.Drawing.Size(512, 369);
      this.Controls.Add(this.mPropertyGrid);
      this.Controls.Add(this.mToolBar);
      this.Controls.Add(this.mStatusBar);
      this.HelpButton = true;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mMainMenu;
      this.Name = "PropertyEditorForm";
      this.Text = "FensaFenConfig Editor";
      ((System.ComponentModel.ISupportInitialize)(this.mMessagePanel)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion

    /// <summary>
    /// Prefix that UpdateTitle puts before the file name or "[new]".
    /// </summary>
    private string FormTitle { get { return "FensaFen.ibconfig Editor - "; } }

    /// <summary>
    /// Suggested name in the open and save dialogs when no file is current, also used in the
    /// messages shown after New.
    /// </summary>
    private string DefaultFileName { get { return "FensaFen.ibconfig"; } }
  }
}
