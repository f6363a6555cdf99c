/*
 * Shows a dialog that lists database tables, views and stored procedures from a data source's
 * schema provider and lets the user tick the ones to add. InitializeData must be called before the
 * dialog is shown. It refetches only when the connection string or the system-objects flag differs
 * from the previous call; otherwise it rebuilds the grids from cached lists. The fetched metadata,
 * the schema filter and the max count are kept in static fields, so they carry over to later
 * dialog instances. Each tab's grid is bound to a SelectionList of SelectableItem wrappers, and
 * Selected gathers the ticked objects from all three lists.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.UI.WinForms.DotnetControls;

namespace FensaFen.DevTools.Orm
{
  /// <summary>
  /// Summary description for AddTableDialog.
  /// </summary>
  public class AddTableDialog : System.Windows.Forms.Form
  {
    private System.ComponentModel.Container components;
    /// <summary>
    /// Holds the flag from the most recent InitializeData call; a change in this flag forces a
    /// refetch, just as a new connection string does.
    /// </summary>
    private static bool msShowSystemObjects;

    /// <summary>
    /// Set by InitializeData. Refetch reads its schema provider, so it must be assigned before any
    /// fetch, including one started by the Refresh button.
    /// </summary>
    private MetaDataSource mMetaDataSource;
    /// <summary>
    /// Entities that are already mapped; UpdateUI uses them to tick the "In Use" column.
    /// </summary>
    private BindableList<MetaEntity> mMetaEntities;

    /// <summary>
    /// There is one list per tab, created in InitializeBinding and bound to the matching grid.
    /// </summary>
    private SelectionList mTables;
    private SelectionList mViews;
    private SelectionList mProcedures;
    private System.Windows.Forms.Button mAddButton;
    private System.Windows.Forms.Button mCancelButton;
    private System.Windows.Forms.TabControl mTabControl;
    private System.Windows.Forms.TabPage mTableTabPage;
    private System.Windows.Forms.TabPage mProcedureTabPage;
    private System.Windows.Forms.TabPage mViewTabPage;
    private System.Windows.Forms.GroupBox groupBox1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox mSchemaTextBox;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.NumericUpDown mMaxNumericUpDown;
    private System.Windows.Forms.DataGridView mTableGridView;
    private System.Windows.Forms.DataGridView mViewGridView;
    private System.Windows.Forms.DataGridView mProcedureGridView;
    private System.Windows.Forms.Button mRefreshButton;

    #region Static fields and constructor

    /// <summary>
    /// Static cache shared by every instance of the dialog: the last connection string, the schema
    /// filter, the max count and the fetched lists.
    /// </summary>
    private static string msLastConnectionString = string.Empty;
    private static string msSchema = string.Empty;
    /// <summary>
    /// Starts at the NumericUpDown minimum and is written only from that control's value, so it
    /// stays inside the control's 100 to 10000 range when InitializeBinding assigns it back.
    /// </summary>
    private static int msMaxCount = 100;
    private static BindableList<MetaTable> msTableMetaTables = new BindableList<MetaTable>();
    private static BindableList<MetaTable> msViewMetaTables = new BindableList<MetaTable>();
    /// <summary>
    /// Refetch replaces this list instead of clearing it, and only when the stored-procedure right
    /// is granted; otherwise it keeps its earlier contents.
    /// </summary>
    private static BindableList<MetaProcedure> msMetaProcedures = new BindableList<MetaProcedure>();

    #endregion

    #region Inner classes

    /// <summary>
    /// A bindable list of SelectableItem that also keeps a hashtable from UniqueName to item, used
    /// to drop duplicates and to look up rows by name.
    /// </summary>
    internal class SelectionList : BindableList<SelectableItem>
    {
      /// <summary>
      /// Built by SetItems. PreviouslySelectedName reads it, so SetItems must run first.
      /// </summary>
      private Hashtable mMap;

      public SelectionList()
      { }

      /// <summary>
      /// Returns the wrapped objects of every row, ticked or not.
      /// </summary>
      public IList GetItems()
      {       
        IList items = new ArrayList();
        foreach (SelectableItem item in this.InnerList)
        {
          items.Add(item.Value);          
        }
        return items;
      }

      public void SetItems(IList pList)
      {
        // A fresh map on each call means names from an earlier load cannot hide new rows. When two
        // objects share a UniqueName, for example two "dbo.Orders", only the first becomes a row.
        mMap = new Hashtable();
        this.Clear();
        foreach (object obj in pList)
        {
          SelectableItem selectableItem = new SelectableItem(obj);
          if (!mMap.ContainsKey(selectableItem.UniqueName))
          {
            this.Add(selectableItem);
            mMap.Add(selectableItem.UniqueName, selectableItem);
          }
        }
      }

      /// <summary>
      /// Write-only. A name with no matching row is ignored, because the Hashtable indexer yields
      /// null for a missing key.
      /// </summary>
      public string PreviouslySelectedName { set
                                             {                                              
                                               SelectableItem item = mMap[value] as SelectableItem;
                                               if (item == null) return;
                                               item.PreviouslySelected = true;
                                             }
                                           }      
   
      /// <summary>
      /// Builds a new list on each call, so callers can append to it without touching the grid's
      /// data.
      /// </summary>
      public ArrayList Selected
      {
        get
        {
          ArrayList selected = new ArrayList();
          foreach (SelectableItem item in this.InnerList)
          {
            if (item.Selected)
            {
              selected.Add(item.Value);
            }
          }
          return selected;
        }
      }
    }

    /// <summary>
    /// Wraps one MetaTable, MetaProcedure or MetaWebMethod and exposes Name and Owner for the grid,
    /// plus two flags bound to the checkbox columns.
    /// </summary>
    internal class SelectableItem
    {
      private string mName;
      private string mOwner;
      // For now, we only support one of the following
      private MetaTable mMetaTable;
      private MetaProcedure mMetaProcedure;
      private MetaWebMethod mMetaWebMethod;

      private bool mSelected;
      private bool mPreviouslySelected;

      public SelectableItem(object pObject)
      {                
        this.Value = pObject;
        mSelected = false;
        mPreviouslySelected = false;
      }

      public string Name { get { return mName; } }
      public string Owner { get { return mOwner; } }

      /// <summary>
      /// Gives "Owner.Name", for example owner dbo and name Orders give "dbo.Orders". UpdateUI
      /// builds its lookup keys in the same format.
      /// </summary>
      public string UniqueName { get { return this.Owner + "." + this.Name; } }

      /// <summary>
      /// The getter checks for a table, then a procedure, then a web method. The setter ignores any
      /// other type, which leaves Value null and UniqueName ".".
      /// </summary>
      public object Value
      {         
        get
        {
          if (this.MetaTable != null)
          {
            return this.MetaTable;
          } 
          else if (this.MetaProcedure != null)
          {
            return this.MetaProcedure;
          }
          else if (this.MetaWebMethod != null)
          {
            return this.MetaWebMethod;
          }
          else
          {
            return null;
          }
        }
        set
        {
          if (value is MetaTable)
          {
            this.MetaTable = (MetaTable) value;
          }
          else if (value is MetaProcedure)
          {
            this.MetaProcedure = (MetaProcedure) value;
          }
          else if (value is MetaWebMethod)
          {
            this.MetaWebMethod = (MetaWebMethod) value;
          }         
        }
      }
      
      /// <summary>
      /// Each typed setter also copies the name and owner from the object, dereferencing it, so
      /// assigning null throws.
      /// </summary>
      public MetaProcedure MetaProcedure { get { return mMetaProcedure; } 
                                           set { mMetaProcedure = value; 
                                                 mName = value.SqlProcedureName; 
                                                 mOwner = value.Owner; } }
      public MetaTable MetaTable { get { return mMetaTable; } 
                                   set 
                                   { 
                                     mMetaTable = value;         
                                     mName = value.SqlTableName; 
                                     mOwner = value.Owner; 
                                   } }
      /// <summary>
      /// For a web method, the service takes the place of the owner.
      /// </summary>
      public MetaWebMethod MetaWebMethod { get { return mMetaWebMethod; } 
                                           set { mMetaWebMethod = value;                                                
                                                 mName = value.WebMethodName;                                                  
                                                 mOwner = value.Service; } }
      public bool Selected { get { return mSelected; } set { mSelected = value; } }
      public bool PreviouslySelected { get { return mPreviouslySelected; } set { mPreviouslySelected = value; } }
    }

    #endregion

    /// <summary>
    /// Order matters: the controls must exist before the grids are configured and bound, and
    /// binding fills the schema and max controls before the events are hooked up.
    /// </summary>
    public AddTableDialog()
    {
      //
      // Required for Windows Form Designer support
      //
      InitializeComponent();
      InitializeGridView(mTableGridView);
      InitializeGridView(mViewGridView);
      InitializeGridView(mProcedureGridView);
      InitializeBinding();
      InitializeEvents();
    }

    /// <summary>
    /// mMetaEntities is assigned before either branch runs, because both Refetch and UpdateUI read
    /// it.
    /// </summary>
    public void InitializeData(MetaDataSource pMetaDataSource, BindableList<MetaEntity> pMetaEntities,
                               bool pShowSystemObjects)
    {
      mMetaDataSource = pMetaDataSource;
      mMetaEntities = pMetaEntities;


      // The flag is stored before Refetch because Refetch reads it. The connection string is
      // stored afterwards, and is stored even when the fetch failed, because Refetch catches its
      // own errors. A later call with the same string then reuses the cache; only Refresh fetches
      // again.
      if (pMetaDataSource.ConnectionString != msLastConnectionString ||
          pShowSystemObjects != msShowSystemObjects)
      {
        msShowSystemObjects = pShowSystemObjects; // only track the most recent possibility
        // the connection string has changed due to a new project or a new entity 
        // being selected - refetch data
        Refetch();

        msLastConnectionString = pMetaDataSource.ConnectionString;
      }
      else
      {
        // still call this in case some of the metadata entities have changed because
        // more than one entity was opened at once
        UpdateUI(mMetaEntities);
      }
    }


    /// <summary>
    /// Concatenates the ticked tables, views and procedures, in that order.
    /// </summary>
    public IList Selected
    {
      get
      {
        ArrayList selected = mTables.Selected;
        selected.AddRange(mViews.Selected);
        selected.AddRange(mProcedures.Selected);
        return selected;
      }
    }

    #region Private methods

    /// <summary>
    /// Only the shown settings are applied here; the columns themselves are added later by Bind.
    /// </summary>
    private void InitializeGridView(DataGridView pGridView)
    {
      pGridView.ScrollBars = ScrollBars.Vertical;
      pGridView.RowHeadersVisible = false;
      pGridView.AllowUserToAddRows = false;
      pGridView.AllowUserToDeleteRows = false;
      pGridView.AllowUserToOrderColumns = true;
      pGridView.AllowUserToResizeRows = false;
      // The grid has no rows yet at this point, so UpdateUI repeats this resize after loading
      // data.
      pGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// Fills the controls from the static schema and max count so the previous settings reappear.
    /// The procedure grid is bound only when the stored-procedure right is granted.
    /// </summary>
    private void InitializeBinding()
    {
      mSchemaTextBox.Text = msSchema;
      mMaxNumericUpDown.Value = msMaxCount;

      mTables = new SelectionList();
      mViews = new SelectionList();
      mProcedures = new SelectionList();

      Bind(mTableGridView, mTables);
      Bind(mViewGridView, mViews);
      if (this.IsAuthorizedForStoredProcs) Bind(mProcedureGridView, mProcedures);
    }

    private void InitializeEvents()
    {
      mRefreshButton.Click += new EventHandler(SchemaChangedHandler);
      mTabControl.Selecting += new TabControlCancelEventHandler(TabControlSelectingTabHandler);
    }

    /// <summary>
    /// Adds four columns, Select, In Use, Name and Schema/Owner, each mapped by property name to
    /// SelectableItem. Those property names must stay in step with the class.
    /// </summary>
    private DataGridViewBindingManager Bind(DataGridView pGridView, SelectionList pSelectionList)
    {
      Type type = typeof(SelectableItem);
      DataGridViewBindingManager manager = new DataGridViewBindingManager(pGridView, pSelectionList);
      DataGridFns.InitializeFixedWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Select", type, "Selected", DataConverter.RequiredBoolean)).Column);
      DataGridFns.InitializeFixedWidthColumn(manager.Descriptors.Add(new ViewDescriptor("In Use", type, "PreviouslySelected", DataConverter.DisabledBoolean)).Column);
      DataGridFns.InitializeAdjustableWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Name", type, "Name", DataConverter.DisabledString)).Column,175,100);
      DataGridFns.InitializeAdjustableWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Schema/Owner", type, "Owner", DataConverter.DisabledString)).Column, 100, 50);
      return manager;      
    }

    /// <summary>
    /// Clears the table and view caches, then asks the provider for objects matching the schema
    /// filter, the max count and the system-objects flag.
    /// </summary>
    private void Refetch()
    {      
      // Start this over
      msTableMetaTables.Clear();
      msViewMetaTables.Clear();
      
      try
      {
        foreach (MetaTable metaTable in mMetaDataSource.SchemaHelper.SchemaProvider.GetMetaTables(msSchema,
                                                                                                msMaxCount,
                                                                                                msShowSystemObjects))
        {
          // Only SourceType Table goes to the tables cache; every other source type is put in the
          // views cache.
          if (metaTable.SourceType == EntitySourceType.Table)
          {
            msTableMetaTables.Add(metaTable);
          }
          else
          {
            msViewMetaTables.Add(metaTable);            
          }
        }
              
        if (this.IsAuthorizedForStoredProcs)
        {
          // The whole procedures list is replaced with the provider's result.
          msMetaProcedures = mMetaDataSource.SchemaHelper.SchemaProvider.GetMetaProcedures(msSchema, msMaxCount, msShowSystemObjects);
        }
      }
      catch (Exception ex)
      {
        // On any exception the error is shown and execution continues, so the grids show whatever
        // was collected before the failure.
        MessageBox.Show(this, string.Format("An error occurred while fetching schema information: {0}", ex.Message), 
                        "Schema Error", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
      }      

      UpdateUI(mMetaEntities);
    }

    /// <summary>
    /// Rebuilds all three lists from the static caches with new SelectableItems, which clears
    /// earlier ticks. It then marks the entities that are in use.
    /// </summary>
    private void UpdateUI(IList pMetaEntities)
    {
      mTables.SetItems(msTableMetaTables);
      mViews.SetItems(msViewMetaTables);
      mProcedures.SetItems(msMetaProcedures);

      foreach (MetaEntity metaEntity in pMetaEntities)
      {
        // The key must use the same "Owner.Name" form as SelectableItem.UniqueName. Entities that
        // are neither Table nor View are looked up in the procedures list.
        String uniqueName = metaEntity.Owner + "." + metaEntity.SourceName;
        if (metaEntity.SourceType == EntitySourceType.Table)
        {
          mTables.PreviouslySelectedName = uniqueName;
        }
        else if (metaEntity.SourceType == EntitySourceType.View)
        {
          mViews.PreviouslySelectedName = uniqueName;
        }
        else
        {
          mProcedures.PreviouslySelectedName = uniqueName;
        }
      }

      // Resizing here, after the rows exist, lets the columns fit the loaded names.
      mTableGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
      mViewGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
      mProcedureGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }


    /// <summary>
    /// The right is checked again on each read rather than cached.
    /// </summary>
    private bool IsAuthorizedForStoredProcs
    {
      get { return AuthHelper.IsAuthorizedFor(AuthorizationRight.StoredProcs); }
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Runs when Refresh is clicked. It trims the schema, writes it back to the box, and stores it
    /// with the max count in static fields for later dialogs. It always refetches.
    /// </summary>
    private void SchemaChangedHandler(object sender, EventArgs e)
    {
      msSchema = mSchemaTextBox.Text.Trim();
      mSchemaTextBox.Text = msSchema;
      msMaxCount = (int)mMaxNumericUpDown.Value;

      Refetch();
    }

    /// <summary>
    /// Setting Cancel keeps the current tab selected when the user lacks the stored-procedure
    /// right.
    /// </summary>
    private void TabControlSelectingTabHandler(object sender, TabControlCancelEventArgs e)
    {
      if (e.TabPage.Equals(mProcedureTabPage) && (!this.IsAuthorizedForStoredProcs))
      {
        MessageBox.Show(this, "Stored Procedure support is not available in DevForce Express.", "Feature Not Available", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        e.Cancel = true;
      }      
    }

    #endregion

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null)
        {
          components.Dispose();
        }
        // Empties the per-instance bound lists; the static caches stay filled for the next dialog.
        mTables.Clear();
        mViews.Clear();
        mProcedures.Clear();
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddTableDialog));
      this.mAddButton = new System.Windows.Forms.Button();
      this.mCancelButton = new System.Windows.Forms.Button();
      this.mTabControl = new System.Windows.Forms.TabControl();
      this.mTableTabPage = new System.Windows.Forms.TabPage();
      this.mTableGridView = new System.Windows.Forms.DataGridView();
      this.mViewTabPage = new System.Windows.Forms.TabPage();
      this.mViewGridView = new System.Windows.Forms.DataGridView();
      this.mProcedureTabPage = new System.Windows.Forms.TabPage();
      this.mProcedureGridView = new System.Windows.Forms.DataGridView();
      this.groupBox1 = new System.Windows.Forms.GroupBox();
      this.mRefreshButton = new System.Windows.Forms.Button();
      this.mMaxNumericUpDown = new System.Windows.Forms.NumericUpDown();
      this.label1 = new System.Windows.Forms.Label();
      this.mSchemaTextBox = new System.Windows.Forms.TextBox();
      this.label2 = new System.Windows.Forms.Label();
      this.mTabControl.SuspendLayout();
      this.mTableTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mTableGridView)).BeginInit();
      this.mViewTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mViewGridView)).BeginInit();
      this.mProcedureTabPage.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mProcedureGridView)).BeginInit();
      this.groupBox1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mMaxNumericUpDown)).BeginInit();
      this.SuspendLayout();
      // 
      // mAddButton
      // 
      this.mAddButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.mAddButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.mAddButton.Location = new System.Drawing.Point(24, 399);
      this.mAddButton.Name = "mAddButton";
      this.mAddButton.Size = new System.Drawing.Size(76, 24);
      this.mAddButton.TabIndex = 1;
      this.mAddButton.Text = "&Add";
      // 
      // mCancelButton
      // 
      this.mCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.mCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.mCancelButton.Location = new System.Drawing.Point(336, 399);
      this.mCancelButton.Name = "mCancelButton";
      this.mCancelButton.Size = new System.Drawing.Size(80, 24);
      this.mCancelButton.TabIndex = 2;
      this.mCancelButton.Text = "&Cancel";
      // 
      // mTabControl
      // 
      this.mTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mTabControl.Controls.Add(this.mTableTabPage);
      this.mTabControl.Controls.Add(this.mViewTabPage);
      this.mTabControl.Controls.Add(this.mProcedureTabPage);
      this.mTabControl.Location = new System.Drawing.Point(24, 112);
      this.mTabControl.Name = "mTabControl";
      this.mTabControl.SelectedIndex = 0;
      this.mTabControl.Size = new System.Drawing.Size(392, 272);
      this.mTabControl.TabIndex = 5;
      // 
      // mTableTabPage
      // 
      this.mTableTabPage.Controls.Add(this.mTableGridView);
      this.mTableTabPage.Location = new System.Drawing.Point(4, 22);
      this.mTableTabPage.Name = "mTableTabPage";
      this.mTableTabPage.Size = new System.Drawing.Size(384, 246);
      this.mTableTabPage.TabIndex = 0;
      this.mTableTabPage.Text = "Tables";
      // 
      // mTableGridView
      // 
      this.mTableGridView.AllowUserToOrderColumns = true;
      this.mTableGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mTableGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mTableGridView.Location = new System.Drawing.Point(0, 0);
      this.mTableGridView.Name = "mTableGridView";
      this.mTableGridView.Size = new System.Drawing.Size(384, 246);
      this.mTableGridView.TabIndex = 0;
      // 
      // mViewTabPage
      // 
      this.mViewTabPage.Controls.Add(this.mViewGridView);
      this.mViewTabPage.Location = new System.Drawing.Point(4, 22);
      this.mViewTabPage.Name = "mViewTabPage";
      this.mViewTabPage.Size = new System.Drawing.Size(384, 246);
      this.mViewTabPage.TabIndex = 2;
      this.mViewTabPage.Text = "Views";
      // 
      // mViewGridView
      // 
      this.mViewGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mViewGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mViewGridView.Location = new System.Drawing.Point(0, 0);
      this.mViewGridView.Name = "mViewGridView";
      this.mViewGridView.Size = new System.Drawing.Size(384, 246);
      this.mViewGridView.TabIndex = 0;
      // 
      // mProcedureTabPage
      // 
      this.mProcedureTabPage.Controls.Add(this.mProcedureGridView);
      this.mProcedureTabPage.Location = new System.Drawing.Point(4, 22);
      this.mProcedureTabPage.Name = "mProcedureTabPage";
      this.mProcedureTabPage.Size = new System.Drawing.Size(384, 246);
      this.mProcedureTabPage.TabIndex = 1;
      this.mProcedureTabPage.Text = "Stored Procedures";
      // 
      // mProcedureGridView
      // 
      this.mProcedureGridView.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.mProcedureGridView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.mProcedureGridView.Location = new System.Drawing.Point(0, 0);
      this.mProcedureGridView.Name = "mProcedureGridView";
      this.mProcedureGridView.Size = new System.Drawing.Size(384, 246);
      this.mProcedureGridView.TabIndex = 0;
      // 
      // groupBox1
      // 
      this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.groupBox1.Controls.Add(this.mRefreshButton);
      this.groupBox1.Controls.Add(this.mMaxNumericUpDown);
      this.groupBox1.Controls.Add(this.label1);
      this.groupBox1.Controls.Add(this.mSchemaTextBox);
      this.groupBox1.Controls.Add(this.label2);
      this.groupBox1.Location = new System.Drawing.Point(24, 16);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new System.Drawing.Size(392, 88);
      this.groupBox1.TabIndex = 6;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Restrictions";
      // 
      // mRefreshButton
      // 
      this.mRefreshButton.Location = new System.Drawing.Point(301, 56);
      this.mRefreshButton.Name = "mRefreshButton";
      this.mRefreshButton.Size = new System.Drawing.Size(75, 23);
      this.mRefreshButton.TabIndex = 4;
      this.mRefreshButton.Text = "&Refresh";
      // 
      // mMaxNumericUpDown
      // 
      this.mMaxNumericUpDown.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
      this.mMaxNumericUpDown.Location = new System.Drawing.Point(104, 56);
      this.mMaxNumericUpDown.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
      this.mMaxNumericUpDown.Minimum = new decimal(new int[] {
            100,
            0,
            0,
            0});
      this.mMaxNumericUpDown.Name = "mMaxNumericUpDown";
      this.mMaxNumericUpDown.Size = new System.Drawing.Size(80, 20);
      this.mMaxNumericUpDown.TabIndex = 3;
      this.mMaxNumericUpDown.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
      // 
      // label1
      // 
      this.label1.Location = new System.Drawing.Point(8, 56);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(80, 16);
      this.label1.TabIndex = 2;
      this.label1.Text = "Max. Display #";
      // 
      // mSchemaTextBox
      // 
      this.mSchemaTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.mSchemaTextBox.Location = new System.Drawing.Point(104, 24);
      this.mSchemaTextBox.Name = "mSchemaTextBox";
      this.mSchemaTextBox.Size = new System.Drawing.Size(272, 20);
      this.mSchemaTextBox.TabIndex = 1;
      // 
      // label2
      // 
      this.label2.Location = new System.Drawing.Point(8, 24);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(88, 23);
      this.label2.TabIndex = 0;
      this.label2.Text = "Schema/Owner";
      // 
      // AddTableDialog
      // 
      this.CancelButton = this.mCancelButton;
      this.ClientSize = new System.Drawing.Size(440, 438);
      this.Controls.Add(this.groupBox1);
      this.Controls.Add(this.mTabControl);
      this.Controls.Add(this.mCancelButton);
      this.Controls.Add(this.mAddButton);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(448, 472);
      this.Name = "AddTableDialog";
      this.ShowInTaskbar = false;
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Add Unmapped Tables/Stored Procedures";
      this.mTabControl.ResumeLayout(false);
      this.mTableTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mTableGridView)).EndInit();
      this.mViewTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mViewGridView)).EndInit();
      this.mProcedureTabPage.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.mProcedureGridView)).EndInit();
      this.groupBox1.ResumeLayout(false);
      this.groupBox1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.mMaxNumericUpDown)).EndInit();
      this.ResumeLayout(false);

    }
    #endregion
  }
}
