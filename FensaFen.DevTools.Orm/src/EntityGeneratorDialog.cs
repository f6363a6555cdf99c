/*
 * Builds and runs the Windows Forms editor for an object-mapping model: its data sources, its
 * entity classes and their properties, relations, enums and parameters. The constructor checks
 * licence rights first and disposes the dialog when none are held; otherwise InitializeView
 * creates the bindable lists and binding sources, hooks every event and sets up each grid's
 * columns. Setting Root afterwards fills those lists from the model and points the root binder at
 * it, so Root must only be set once construction has finished. The binding lists, their binding
 * sources and the Turnstile guards are the state shared by the handlers.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using FensaFen.Rdb;
using FensaFen.UI.WinForms;

using FensaFen.Util;
using FensaFen.Persistence;
using FensaFen.UI;

using DotNetLanguage = FensaFen.DevTools.DTE.DotNetLanguage;
using FensaFen.UI.WinForms.DotnetControls;


namespace FensaFen.DevTools.Orm {
  #region EntityGeneratorDialog
  /// <summary>
  /// The Interface for the ObjectGenerator.
  /// </summary>
  public partial class EntityGeneratorDialog:Form {
    /// <summary>
    /// Each Turnstile hands out a Handle that is disposed by a using block; InitializeView holds
    /// the initialization one for the whole of view setup.
    /// </summary>
    private Turnstile mInitializationSemaphore = new Turnstile();
    private Turnstile mUISemaphore = new Turnstile();
    private Turnstile mEntitySemaphore = new Turnstile();
    private Turnstile mEnumSemaphore = new Turnstile();
    private Turnstile mDoEventsSemaphore = new Turnstile();

    /// <summary>
    /// mIsDone is set only by CheckAuthorization, when no right is held, and is read through
    /// IsDone.
    /// </summary>
    private bool mInitialized;
    private bool mIsDone;

    private const string DialogTitle = "FensaFen DevForce Object Mapping Tool";
    private int mInitSplitDistance;

    /// <summary>
    /// Fourteen .NET type names, each written with its full System namespace.
    /// </summary>
    private List<string> mDataTypeNames = new List<string>(new[] {
      "System.String", "System.DateTime", "System.Byte[]", "System.Int16",
      "System.Int32", "System.Int64", "System.Decimal", "System.Single",
      "System.Double", "System.Boolean", "System.Byte", "System.Char",
      "System.Guid", "System.Object"
    });
    private List<MetaProperty> mCopiedMetaProperties;
    private OrmRoot mRoot;
    private OrmUIType mUIType;
    private BindingSource mEntityBindingSource;
    private BindingSource mMetaDataSourceBindingSource;
    /// <summary>
    /// These lists are created once, in InitializeView; until then they are null, and the Root
    /// setter tests mMetaEntities to know whether they exist.
    /// </summary>
    private BindableList<MetaDataSource> mMetaDataSources;
    private BindableList<MetaEntity> mMetaEntities;
    private BindableList<MetaEnum> mMetaEnums;
    private CustomPropertyList mMetaProperties;
    private BindableList<MetaRelationProperty> mMetaRelationProperties;
    private BindableList<MetaParameter> mMetaParameters;
    private Dictionary<TabPage, MetaEntity> mUpdatedTabMap = new Dictionary<TabPage, MetaEntity>();

    private ControlBindingManager mRootBinder;
    private ControlBindingManager mEntityBinder;
    private FensaFen.UI.WinForms.DotnetControls.DataGridViewBindingManager mPropertyBinder;
    /// <summary>
    /// Kept from InitializeClassesBinding so the Data Source Key column of the classes grid can be
    /// reached after setup.
    /// </summary>
    private DataGridViewColumn mClassesGridDataSourceKeyColumn;
    private bool mShowSystemObjects;
    private ListConverter mSetterGenerationOptionConverter;
    private DotNetLanguage mCurrentDotNetLanguage = DotNetLanguage.Default;

    private IContainer components;
    private Panel mTopPanel;
    private OpenFileDialog mOpenFileDialog;
    private SaveFileDialog mSaveFileDialog;
    private ToolTip mToolTip;
    private ToolStrip mToolStrip;
    private ToolStripButton mNewTsButton;
    private ToolStripButton mOpenTsButton;
    private ToolStripButton mSaveTsButton;
    private ToolStripButton mAddClassTsButton;
    private ToolStripButton mDeleteClassTsButton;
    private ToolStripButton mUndoClassTsButton;
    private ToolStripButton mUndoAllClassesTsButton;
    private ToolStripButton mEditRelationsTsButton;
    private ToolStripSeparator toolStripSeparator1;
    private ToolStripSeparator toolStripSeparator2;
    private ToolStripSeparator toolStripSeparator3;
    private MenuStrip mMenuStrip;
    private ToolStripMenuItem mFileMenuItem;
    private ToolStripMenuItem mNewMenuItem;
    private ToolStripMenuItem mOpenMenuItem;
    private ToolStripSeparator toolStripSeparator4;
    private ToolStripMenuItem mSaveMenuItem;
    private ToolStripMenuItem mSaveAsMenuItem;
    private ToolStripSeparator toolStripSeparator5;
    private ToolStripMenuItem mExitMenuItem;
    private ToolStripMenuItem mEditMenuItem;
    private ToolStripMenuItem mAddClassMenuItem;
    private ToolStripMenuItem mDeleteClassMenuItem;
    private ToolStripMenuItem mUndoClassMenuItem;
    private ToolStripMenuItem mUndoAllClassesMenuItem;
    private ToolStripMenuItem mViewMenuItem;
    private ToolStripMenuItem optionsMenuItem1;
    private ToolStripMenuItem mPropertyNameToDbNameMenuItem;
    private ToolStripMenuItem mPropertyNameToPascalCaseMenuItem;
    private ToolStripSeparator toolStripSeparator7;
    private ToolStripMenuItem mClassNameToDbNameMenuItem;
    private ToolStripMenuItem mClassNameToPascalCaseMenuItem;
    private ToolStripMenuItem mEditRelationsMenuItem;
    private ToolStripMenuItem mDatabaseSchemaOptionsMenuItem;
    private ToolStripSeparator toolStripSeparator9;
    private ToolStripMenuItem mUsePascalCasingMenuItem;
    private ToolStripMenuItem mGenerateAppHelperMenuItem;
    private ToolStripSeparator toolStripSeparator12;
    private ToolStripMenuItem mUseGenericsMenuItem;
    private StatusStrip mStatusStrip;
    private ToolStripStatusLabel mMessageStatusLabel;
    private ToolStripStatusLabel mToolStripStatusLabel;
    private ToolStripMenuItem mAddAbstractClassMenuItem;
    private ToolStripButton mAddAbstractClassTsButton;
    private ToolStripLabel mLanguageLabel;
    private ToolStripComboBox mLanguageComboBox;
    private ToolStripSeparator toolStripSeparator10;
    private ContextMenuStrip mContextMenuStrip;
    private ToolStripMenuItem mRefreshDatabaseMenuItem;
    private ToolStripSeparator toolStripSeparator8;
    private TabControl mMainTabControl;
    private TabPage mClassesTabPage;
    private Panel panel3;
    private TabPage mClassDetailTabPage;
    private TabControl mClassTabControl;
    private TabPage mClassTabPage;
    private Label mSubclassesLabel;
    private ListBox mSubclassesListBox;
    private ComboBox mBaseClassComboBox;
    private Label mBaseClassLabel;
    private ComboBox mColumnSelectionOptionsComboBox;
    private Label mColumnSelectionOptionsLabel;
    private TextBox mSqlWhereClauseTextBox;
    private Label mSqlWhereClauseLabel;
    private ComboBox mConcurrencyColumnComboBox;
    private TextBox mClassNameTextBox;
    private Label mConcurrencyColumnLabel;
    private Label label5;
    private TabPage mPropertiesTabPage;
    private DataGridView mAbstractPropertiesGridView;
    private DataGridView mPropertiesGridView;
    private TabPage mRelationPropertiesTabPage;
    private DataGridView mRelationPropertiesGridView;
    private TabPage mEnumsTabPage;
    private DataGridView mEnumsGridView;
    private Panel panel1;
    private Label label4;
    private CheckBox mIsEnumCheckBox;
    private Label mEnumIdColumnLabel;
    private ComboBox mEnumDescriptionColumnComboBox;
    private Label label3;
    private Label label10;
    private TabPage mParametersTabPage;
    private DataGridView mParametersGridView;
    private Panel mClassPanel;
    private Label mSourceTypeLabel;
    private Label mSourceNameDataLabel;
    private ComboBox mClassNameComboBox;
    private Label mClassNameComboLabel;
    private CheckBox mShowAllClassesCheckBox;
    private TextBox mNamespaceTextBox;
    private Label mNamespaceLabel;
    private SplitContainer mSplitContainer;
    private Label mDataSourcesLabel;
    private DataGridView mDataSourceGridView;
    private DataGridView mClassesGridView;
    private Label label1;
    private Button mRemoveDataSourceButton;
    private Button mAddDataSourceButton;
    private ToolStripMenuItem helpToolStripMenuItem;
    private ToolStripMenuItem mHelpContentsMenuItem;
    private ToolStripMenuItem mHelpIndexMenuItem;
    private ToolStripMenuItem mHelpSearchMenuItem;
    private ToolStripSeparator toolStripSeparator16;
    private ToolStripMenuItem mHelpAboutMenuItem;
    private ToolStripSeparator toolStripSeparator17;
    private ToolStripMenuItem mPastePropertiesMenuItem;
    private ToolStripMenuItem mCopyPropertiesMenuItem;
    private ToolStripMenuItem mCutPropertiesMenuItem;
    private ToolStripMenuItem mPropertyDatatypeSynchronizedMenuItem;
    private ToolStripMenuItem mUsePreferredSchemaDiscoveryMenuItem;
    private ToolStripMenuItem mGenerateAllFilesToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator6;
    private ToolStripMenuItem mShowSystemObjectsMenuItem;
    private ToolStripMenuItem mEnableWebPublishingToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator11;
    private TextBox mPluralClassNameTextBox;
    private Label mPluralClassNameLabel;
    private ToolStripSeparator toolStripSeparator13;
    private ToolStripMenuItem mVerificationOptionsToolStripMenuItem;
    private ToolStripMenuItem mGenerateAfterSaveMenuItem;

    public EntityGeneratorDialog(OrmUIType pUIType) {
      // Designer controls must exist before anything below reads or binds them, including the
      // message boxes that use this form as owner.
      InitializeComponent();
      mUIType = pUIType;
      // Runs before the wait form opens, so the licence dialogs never sit behind it. When no right
      // is held it leaves the dialog done and disposed, and nothing more is set up or hooked.
      CheckAuthorization();
      // Returning before the try also skips its finally, so the wait form is neither given a
      // message nor closed on this path.
      if (IsDisposed) return;
      try {
        WaitWorkingForm.SetMessage("Loading Object Mapper . . .");
        // Application.ThreadException is application-wide, so this handler receives unhandled
        // UI-thread exceptions from any form, not only this one.
        Application.ThreadException += ThreadExceptionHandler;
        // Layout is suspended while InitializeView adds columns and bindings; ResumeLayout(false)
        // lifts the suspension without forcing an immediate layout pass.
        SuspendLayout();
        InitializeView();
        ResumeLayout(false);
        Activated += ActivatedHandler;
        // Where no window manager activates the window (X11 without one, as under Xvfb), being
        // shown loads the model instead.
        Shown += ActivatedHandler;
      }
      catch (Exception ex) {
        // The error is shown and then rethrown, so the caller still sees the failed construction;
        // the finally closes the wait form on both success and failure.
        MessageBox.Show("Load failed: " + ex.Message);
        throw;
      }
      finally {
        WaitWorkingForm.CloseIt();
      }
    }

    /// <summary>
    /// True only when the authorization check failed and the dialog disposed itself; a caller can
    /// test it right after construction to skip showing the form.
    /// </summary>
    public bool IsDone {
      get { return mIsDone; }
      private set { mIsDone = value; }
    }

    /// <summary>A dialog disposed by its authorization check is never shown.</summary>
    protected override void SetVisibleCore(bool value) {
      base.SetVisibleCore(value && !IsDisposed);
    }

    /// <summary>
    /// A missing right is fatal: the dialog is done and disposed, so it never opens; a non-empty
    /// message with the right held is only shown as a warning. The message is read before the
    /// rights check so both branches can show it.
    /// </summary>
    private void CheckAuthorization() {
      string message = FensaFen.Util.AuthHelper.Instance.AuthorizationMessage;
      if (!FensaFen.Util.AuthHelper.IsAuthorizedFor(FensaFen.Util.AuthorizationRight.Any)) {
        MessageBox.Show(this, message, "FensaFen Registration Notice", MessageBoxButtons.OK, MessageBoxIcon.Error);
        IsDone = true;
        // Disposing inside the constructor is why the constructor tests IsDisposed next and why
        // SetVisibleCore refuses to show the form.
        Dispose();
        return;
      }
      // With the right held, a null or empty message shows nothing at all.
      if (!String.IsNullOrEmpty(message)) {
        MessageBox.Show(this, message, "FensaFen Registration Warning", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
    }

    private bool ValidateEntity(MetaEntity pMetaEntity) {
      // Form.Validate raises validation on the active control first, so an edit still in progress
      // reaches the bound entity before its ClassName is read.
      this.Validate();

      var warnings = new List<String>();

      // The only check: a null or empty ClassName fails, while a name of spaces passes.
      if (String.IsNullOrEmpty(pMetaEntity.ClassName))
        warnings.Add("Class Name is a required field");

      if (warnings.Count > 0) {
        // The entity binding source is moved to the failing entity so the user sees which class
        // needs fixing before the message appears.
        EntityBindingSource.Position = mMetaEntities.IndexOf(pMetaEntity);
        // Warnings are joined one per line; with the single rule here the text is just "Class Name
        // is a required field".
        var message = CollectionFns.ToString(warnings, "\n");
        MessageBox.Show(this, "The following errors must be corrected before continuing \n\n" + message, "Warning");
        UpdateUI();
        // False means the caller must stop; the UI is refreshed so the new selection shows.
        return false;
      }
      return true;
    }

    public OrmRoot Root {
      get { return mRoot; }
      set {
        // Assigning the current root again is a no-op, so the lists are not rebuilt and unsaved
        // grid state is kept.
        if (mRoot == value) {
          return;
        }

        mRoot = value;
        // A null root is stored, but the lists and the root binder keep showing whatever they held
        // before.
        if (mRoot == null) {
          return;
        }

        // Only re-initialize if the binding lists have been set --- otherwise, nothing to do.
        if (mMetaEntities != null) {
          // The data sources are replaced first so that entities refreshed next can be shown
          // against their data sources.
          mMetaDataSources.ReplaceRange(mRoot.MetaDataSources);
          RefreshEntities();
        }

        // mRootBinder is created in InitializeFormBinding, so setting Root before InitializeView
        // has run would fail here with a null binder.
        mRootBinder.BindingSource.DataSource = mRoot;
      }
    }

    private BindingSource EntityBindingSource {
      get { return mEntityBindingSource; }
    }

    private MetaDataSource CurrentMetaDataSource {
      get { return (MetaDataSource) mMetaDataSourceBindingSource.Current; }
    }

    private MetaEntity CurrentEntity {
      get {
        // Position -1 means the binding source has no current item, for example when the entity
        // list is empty.
        if (EntityBindingSource.Position == -1) return null;
        return EntityBindingSource.Count > 0 ? (MetaEntity) EntityBindingSource.Current : null;
      }
    }

    private bool AnyModified {
      get {
        // Reads straight from Root, so it needs a non-null Root.
        return Root.Modified;
      }
    }

    private bool IsAuthorizedForWebServices {
      get {
        // The right is checked anew on each read, not cached.
        return FensaFen.Util.AuthHelper.IsAuthorizedFor(FensaFen.Util.AuthorizationRight.WebServices);
      }
    }

    private void InitializeView() {

      using (mInitializationSemaphore.Handle) {
        // The config assembly is set only when config has not been initialized yet, leaving an
        // existing setup alone.
        if (!FensaFenConfig.Initialized) {
          // DevForce Resource assemblies scheme requires a dummy point to start the loading of the Config instance.
          FensaFenConfig.ConfigFileAssembly = Assembly.GetAssembly(this.GetType());
        }

        // All lists are created fresh and empty; they are filled later through the Root setter,
        // not here.
        mMetaDataSources = new BindableList<MetaDataSource>();
        mMetaEntities = new BindableList<MetaEntity>();
        // The property list takes this dialog, unlike the plain BindableLists beside it.
        mMetaProperties = new CustomPropertyList(this);
        mMetaRelationProperties = new BindableList<MetaRelationProperty>();
        mMetaParameters = new BindableList<MetaParameter>();
        mMetaEnums = new BindableList<MetaEnum>();

        // An empty data member binds each BindingSource to the list itself; both sources must
        // exist before InitializeEvents subscribes to their events.
        mEntityBindingSource = new BindingSource(mMetaEntities, String.Empty);
        mMetaDataSourceBindingSource = new BindingSource(mMetaDataSources, String.Empty);

        // A separate list sorted by ClassName in ascending order feeds the class name combo box,
        // which shows each entity's ClassName.
        var subclassCandidates = new BindableList<MetaEntity>();
        subclassCandidates.ApplySort("ClassName", ListSortDirection.Ascending, true);
        mClassNameComboBox.DataSource = subclassCandidates;
        mClassNameComboBox.DisplayMember = "ClassName";

        // The menu check starts from the stored setting rather than from any model.
        mGenerateAppHelperMenuItem.Checked = OrmSettings.ShouldGenerateAppHelper;

        // Events are hooked before the bindings are built, and each binding step relies on the
        // lists and binding sources created above.
        InitializeEvents();
        InitializeFormBinding();
        InitializeDataSourceKeyBinding();
        InitializeClassesBinding();
        InitializeClassBinding();
        InitializeAbstractPropertiesBinding();
        InitializePropertiesBinding();
        InitializeRelationPropertiesBinding();
        InitializeEnumsBinding();
        InitializeParametersBinding();

        // The title is set last, after all bindings, and the save tooltips are refreshed to match.
        Text = DialogTitle;
        UpdateSaveTooltips();
        MinimizeBox = true;
      }
    }

    private void InitializeEvents() {
      //Entity events:
      MetaDataSource.SourceTypeChanging += DataSourceTypeChangingHandler;
      MetaEntity.ClassNameChanged += ClassNameChangedHandler;
      MetaEntity.PropertyNamesChanged += PropertyNamesChangedHandler;
      MetaEntity.SubclassesChanged += MetaEntitiesChangedHandler;
      MetaEntity.EntityMessageSet += MessageSetHandler;
      // Relation changes share PositionChangedHandler with row moves and grid sorting, so all
      // three go through the same refresh path.
      MetaEntity.EntityRelationsChanged += PositionChangedHandler;

      // Fires before an inherited property value changes, so the handler runs ahead of the new
      // value taking effect.
      MetaProperty.InheritedValueChanging += InheritedPropertyValueChangingHandler;
      MetaProperty.PropertyMessageSet += MessageSetHandler;

      mContextMenuStrip.Opening += ContextMenuOpeningHandler;

      mCopyPropertiesMenuItem.Click += CopyPropertiesHandler;
      mPastePropertiesMenuItem.Click += PastePropertiesHandler;
      mCutPropertiesMenuItem.Click += CutPropertiesHandler;

      mMainTabControl.SelectedIndexChanged += MainTabSelectedIndexChanged;
      Activated += ActivatedHandler;
      mAddClassTsButton.Click += AddClassHandler;
      mAddClassMenuItem.Click += AddClassHandler;
      mAddAbstractClassMenuItem.Click += AddAbstractClassHandler;
      mAddAbstractClassTsButton.Click += AddAbstractClassHandler;
      mAddDataSourceButton.Click += AddDataSourceHandler;
      mClassTabControl.SelectedIndexChanged += ClassDetailTabSelectedIndexChangedHandler;

      mClassesGridView.DoubleClick += ClassesDoubleClickHandler;
      mClassesGridView.RowErrorTextNeeded += ClassesGridViewRowErrorTextNeededHandler;

      mClassNameComboBox.SelectedValueChanged += ClassNameComboBoxValueChangedHandler;

      mClassNameToDbNameMenuItem.Click += ClassNameToDbNameHandler;
      mClassNameToPascalCaseMenuItem.Click += ClassNameToPascalCaseHandler;

      mDatabaseSchemaOptionsMenuItem.Click += DatabaseOptionsClickHandler;

      // Fires whenever the selected data source row changes, including when the list is replaced.
      mMetaDataSourceBindingSource.CurrentChanged += DataSourceChangedHandler;

      //Datasource grid
      mDataSourceGridView.CellClick += DataSourceGridCellClickHandler;
      mDataSourceGridView.RowErrorTextNeeded += DataSourceGridViewRowErrorTextNeededHandler;

      mDeleteClassTsButton.Click += DeleteClassHandler;
      mDeleteClassMenuItem.Click += DeleteClassHandler;

      mEditRelationsTsButton.Click += EditRelationsHandler;
      mEditRelationsMenuItem.Click += EditRelationsHandler;

      mEnableWebPublishingToolStripMenuItem.Click += EnableWebPublishingHandler;

      //Enum value description combo
      mEnumDescriptionColumnComboBox.SelectedIndexChanged += EnumDescriptionChangedHandler;

      mExitMenuItem.Click += ExitHandler;
      // The older Closing and Closed events are used here; Closing runs before the form closes and
      // Closed after.
      Closed += FormClosedHandler;
      Closing += FormClosingHandler;

      // Generation
      mGenerateAfterSaveMenuItem.Click += GenerateAfterSaveHandler;

      mGenerateAppHelperMenuItem.Click += GenerateAppHelperHandler;

      mHelpAboutMenuItem.Click += HelpAboutHandler;

      mIsEnumCheckBox.CheckedChanged += IsEnumCheckChangedHandler;
      mNewTsButton.Click += NewFileHandler;
      mNewMenuItem.Click += NewFileHandler;

      mOpenTsButton.Click += OpenFileHandler;
      mOpenMenuItem.Click += OpenFileHandler;

      EntityBindingSource.PositionChanged += PositionChangedHandler;

      // After a sort the current row may sit at a new index, so sorting triggers the same refresh
      // as a position change.
      mClassesGridView.Sorted += PositionChangedHandler;

      mPropertiesGridView.CellContentClick += PropertiesCellContentClickHandler;
      mPropertiesGridView.CellFormatting += PropertiesCellFormattingHandler;
      mPropertyNameToDbNameMenuItem.Click += PropertyNameToDbNameHandler;
      mPropertyNameToPascalCaseMenuItem.Click += PropertyNameToPascalCaseHandler;

      mPropertyDatatypeSynchronizedMenuItem.Click += PropertyDatatypeSynchronizationHandler;

      // Relation Grid
      mRelationPropertiesGridView.DoubleClick += RelationsDoubleClickHandler;

      mRemoveDataSourceButton.Click += RemoveDataSourceHandler;

      // Re-Read from database
      mRefreshDatabaseMenuItem.Click += RefreshDatabaseConnectionHandler;

      mSaveTsButton.Click += SaveHandler;
      mSaveMenuItem.Click += SaveHandler;
      mSaveAsMenuItem.Click += SaveAsHandler;

      mShowAllClassesCheckBox.CheckedChanged += ShowAllClassesCheckBoxChangedHandler;

      mShowSystemObjectsMenuItem.Click += ShowSystemObjectsHandler;

      mUndoAllClassesTsButton.Click += UndoAllHandler;
      mUndoAllClassesMenuItem.Click += UndoAllHandler;

      mUndoClassTsButton.Click += UndoClassHandler;
      mUndoClassMenuItem.Click += UndoClassHandler;

      mUseGenericsMenuItem.Click += UseGenericsHandler;

      mUsePascalCasingMenuItem.Click += UsePascalCaseHandler;

      mUsePreferredSchemaDiscoveryMenuItem.Click += UsePreferredSchemaDiscoveryHandler;

      mVerificationOptionsToolStripMenuItem.Click += VerificationOptionsHandler;
    }

    private void InitializeFormBinding() {
      var type = GetType();
      // The binder describes OrmRoot; its binding source gets a data source only when Root is set.
      mRootBinder = new ControlBindingManager(typeof(OrmRoot));

      // Only C# and VB are offered, shown by their Name member, even though the field default is
      // DotNetLanguage.Default.
      var csharpVBList = new ListConverter(new[] {DotNetLanguage.CSharp, DotNetLanguage.VB},
        Editability.Optional, false, "Name");
      // The language combo is the ComboBox hosted inside the tool strip item, since the binder
      // needs a real control.
      mRootBinder.Descriptors.Add(mLanguageComboBox.ComboBox, "CurrentDotNetLanguage", csharpVBList);
      mRootBinder.Descriptors.Add(mNamespaceTextBox, "Namespace",
        DataConverter.OptionalField);
    }

    private void InitializeDataSourceKeyBinding() {
      var gridView = mDataSourceGridView;
      var binder = new DataGridViewBindingManager(gridView, mMetaDataSourceBindingSource);
      var entityType = typeof(MetaDataSource);
      // All DataSourceType values are listed, then None is removed so the grid never offers it as
      // a choice.
      var dataSourceTypes = new System.Collections.ArrayList(Enum.GetValues(typeof(DataSourceType)));
      dataSourceTypes.Remove(DataSourceType.None);
      var dataSourceTypeList = new	ListConverter(dataSourceTypes, Editability.Optional, false);

      // Key is bound as a required field; Type uses the filtered list above; Connection String is
      // optional.
      DataGridFns.InitializeAdjustableWidthColumn(binder.Descriptors.Add(new ViewDescriptor("Key", entityType, "Key", DataConverter.RequiredField)).Column, 70, 70);
      DataGridFns.InitializeAdjustableWidthColumn(binder.Descriptors.Add(new ViewDescriptor("Type", entityType, "SourceType", dataSourceTypeList)).Column, 70, 90);
      DataGridFns.InitializeAdjustableWidthColumn(binder.Descriptors.Add(new ViewDescriptor("Connection String", entityType, "ConnectionString", DataConverter.OptionalField)).Column, 500, 200);

      // An unbound button column sits after the bound ones; its clicks reach
      // DataSourceGridCellClickHandler through CellClick.
      var connectionStringEditButton = new DataGridViewButtonColumn();
      connectionStringEditButton.Text = "Edit";
      connectionStringEditButton.Name = "...";
      gridView.Columns.Add(connectionStringEditButton);
      DataGridFns.InitializeFixedWidthColumn(connectionStringEditButton);

      // Rows cannot be added or deleted in the grid itself, so the Add and Remove buttons are the
      // only way to change the data source list.
      gridView.AllowUserToAddRows = false;
      gridView.AllowUserToDeleteRows = false;

      gridView.AllowUserToResizeRows = false;
      gridView.AllowUserToOrderColumns = true;
      gridView.AllowUserToResizeColumns = true;

      // EditOnEnter puts a cell into edit mode as soon as it gets focus, so a single click starts
      // editing.
      gridView.EditMode = DataGridViewEditMode.EditOnEnter;
      gridView.ScrollBars = ScrollBars.Vertical;
      gridView.RowHeadersVisible = true;

      gridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      // Columns are auto-sized to their cell contents once, after all columns exist.
      gridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }

    private void InitializeClassesBinding() {
      var gridView = mClassesGridView;
      var binder = new DataGridViewBindingManager(gridView, EntityBindingSource);
      Type entityType = typeof(MetaEntity);

      // Three web-enabled options are offered with their display text: No, As span object and As
      // web method.
      var webEnabledList = new ListConverter(new List<KeyValuePair<WebEnabledOption, string>> { new KeyValuePair<WebEnabledOption, string>(WebEnabledOption.No, "No"), new KeyValuePair<WebEnabledOption, string>(WebEnabledOption.AsRelatedObject, "As span object"), new KeyValuePair<WebEnabledOption, string>(WebEnabledOption.AsWebMethod, "As web method") }, Editability.Optional, false, "Value", "Key");

      binder.Descriptors.Add(new ViewDescriptor("Class Name", entityType, "ClassName", DataConverter.RequiredField));
      binder.Descriptors.Add(new ViewDescriptor("Modified", entityType, "Modified", DataConverter.DisabledBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Type", entityType, "SourceType", DataConverter.DisabledField));
      // The nested path MetaDataSource.Key shows the key of the entity's data source; the column
      // is kept in a field.
      var dsKeyDescriptor = binder.Descriptors.Add(new ViewDescriptor("Data Source Key", entityType,
        "MetaDataSource.Key", DataConverter.DisabledField));
      mClassesGridDataSourceKeyColumn = dsKeyDescriptor.Column;

      binder.Descriptors.Add(new ViewDescriptor("Source Name", entityType, "SourceName",
        DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Owner", entityType, "Owner", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Base Class", entityType, "BaseClassName",
        DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Web Visible", entityType, "WebEnabled",
        webEnabledList));
      // Use Generics and Web Visible use editable converters, while the other columns use the
      // Disabled converters.
      binder.Descriptors.Add(new ViewDescriptor("Use Generics", entityType, "UseGenerics",
        DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Last Modified", entityType, "ModTs",
        DataConverter.DisabledDateTime));


      // Shared grid setup runs first, and row headers are turned on afterwards so this grid keeps
      // them whatever the shared setup sets.
      InitializeGridView(gridView);
      gridView.RowHeadersVisible = true;
    }
  }
  #endregion
}
