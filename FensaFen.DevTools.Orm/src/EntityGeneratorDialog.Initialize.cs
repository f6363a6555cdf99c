/*
 * Loads a mapping file into Root and keeps the dialog's entity form, per-entity grids and class
 * tabs in step with the selected entity. InitializeEntities loads the file, runs schema updates
 * through UpdateFromDs, then calls InitializeEntity, which moves EntityBindingSource, empties the
 * per-entity lists and calls UpdateUI. UpdateUI decides which class tabs exist, whether they are
 * editable and which status message to show, then fills the selected tab. mEntitySemaphore and
 * mUISemaphore make InitializeEntity and UpdateUI return at once when re-entered, and
 * mUpdatedTabMap records the entity each tab last showed so ShouldUpdateTab can detect a change.
 * The Initialize...Binding methods only build column descriptors and grid settings, and three of
 * them share one setter-option converter.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using FensaFen.DevTools.DTE;
using FensaFen.Persistence;
using FensaFen.Rdb;
using FensaFen.UI;
using FensaFen.UI.WinForms.DotnetControls;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm
{
  /// <summary>
  /// Dialog to configure the ORM data model.
  /// </summary>
  public partial class EntityGeneratorDialog : Form
  {
    #region InitializeClassBinding

    /// <summary>
    /// Binds the single-entity form controls to EntityBindingSource through mEntityBinder, one
    /// descriptor per control, each naming a MetaEntity property path and, where given, a converter
    /// that sets whether the field is required, optional or shown only.
    /// </summary>
    private void InitializeClassBinding()
    {
      mEntityBinder = new UI.WinForms.ControlBindingManager(EntityBindingSource);

      Type type = typeof(MetaEntity);
      // Offers every ColumnSelectionOption value as a list choice for the column selection combo
      // box.
      ListConverter columnOptionsConverter = new ListConverter(Enum.GetValues(typeof(ColumnSelectionOption)), 
        Editability.Optional, false);
      mEntityBinder.Descriptors.Add(mSourceTypeLabel,
        new ViewDescriptor("Source Type", type, "SourceType", DataConverter.RequiredField));
      mEntityBinder.Descriptors.Add(mSourceNameDataLabel,
        new ViewDescriptor("Source Name", type, "SourceName"));

      mEntityBinder.Descriptors.Add(mClassNameTextBox,
        new ViewDescriptor("Class Name", type, "ClassName", DataConverter.RequiredField));
      mEntityBinder.Descriptors.Add(mPluralClassNameTextBox,
        new ViewDescriptor("Plural Class Name", type, "PluralClassName", DataConverter.RequiredField));
      mEntityBinder.Descriptors.Add(mIsEnumCheckBox,
        new ViewDescriptor("Is Enum", type, "IsEnumEntity"));
      mEntityBinder.Descriptors.Add(mColumnSelectionOptionsComboBox,
        new ViewDescriptor("Column Selection Option", type, "ColumnSelectionOption", columnOptionsConverter));
      // A dotted path reaches through the entity's MetaTable, so this box edits the table's where
      // clause rather than a property on MetaEntity itself.
      mEntityBinder.Descriptors.Add(mSqlWhereClauseTextBox,
        new ViewDescriptor("Sql Where Clause", type, "MetaTable.SqlWhereClause", DataConverter.OptionalString));
     
      mEntityBinder.Descriptors.Add(mEnumIdColumnLabel,
        new ViewDescriptor("Enum Id Column Name", type, "MetaTable.EnumIdPropertyName"));

    }
    #endregion

    #region InitializePropertiesBinding

    private void InitializePropertiesBinding()
    {
      DataGridView grid = mPropertiesGridView;
      // The binder is kept in mPropertyBinder; the abstract-properties grid built later binds the
      // same mMetaProperties list with its own binder.
      DataGridViewBindingManager binder = new DataGridViewBindingManager(grid, mMetaProperties);
      mPropertyBinder = binder;

      Type type = typeof(MetaProperty);
      ListConverter dataSourceOptionsConverter = new ListConverter(Enum.GetValues(typeof (DataSourceAccessType)),
        Editability.Optional, false);
      ListConverter accessModifierConverter = new ListConverter(Enum.GetValues(typeof(AccessType)),
        Editability.Optional, false);
      ListConverter dataTypeConverter = new ListConverter(mDataTypeNames, Editability.Optional, false);

      binder.Descriptors.Add(new ViewDescriptor("Include", type, "IsIncluded", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Property Name", type, "Name", DataConverter.RequiredField));
      // Columns read from the data source schema, such as source name, type, nullability and
      // length, use disabled converters, so they are shown but cannot be edited.
      binder.Descriptors.Add(new ViewDescriptor("Source Column Name", type, "RdbColumnName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Inherited", type, "IsInherited", DataConverter.DisabledBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Key", type, "IsPrimaryKeyColumn", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Web Visible", type, "WebEnabledBool", DataConverter.RequiredBoolean));
      // SetterGenerationOptionConverter is built once and reused by the properties,
      // abstract-properties and relation-properties grids.
      binder.Descriptors.Add(new ViewDescriptor("Setter Options", type, "SetterGenerationOption", SetterGenerationOptionConverter));
      binder.Descriptors.Add(new ViewDescriptor("DataType", type, "DataTypeName", dataTypeConverter));
      binder.Descriptors.Add(new ViewDescriptor("Source DataType", type, "SourceDataTypeName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Nullable", type, "AllowNull", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Source Nullable", type, "SourceAllowNull", DataConverter.DisabledBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Access Modifier", type, "AccessType", accessModifierConverter));
      binder.Descriptors.Add(new ViewDescriptor("Read Only", type, "Readonly"));
      binder.Descriptors.Add(new ViewDescriptor("Max Length", type, "MaxLength", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Default Value", type, "DefaultValue"));
      binder.Descriptors.Add(new ViewDescriptor("Source Access Type", type, "SourceAccessType", dataSourceOptionsConverter));
      binder.Descriptors.Add(new ViewDescriptor("SQL Insert Value", type, "SqlInsertValue"));
      binder.Descriptors.Add(new ViewDescriptor("SQL Update Value", type, "SqlUpdateValue"));
      // InitializeGridView must run before the lines below, because it turns row headers off and
      // sets shared defaults; the three settings after it override those defaults for this grid
      // only.
      InitializeGridView(grid);
      grid.MultiSelect = true;
      grid.RowHeadersVisible = true;
      // Copying selected cells puts only cell values on the clipboard, without column header text.
      grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;


    }
    #endregion

    #region InitializeAbstractPropertiesBinding

    private void InitializeAbstractPropertiesBinding()
    {
      DataGridView grid = mAbstractPropertiesGridView;
      // Binds the same mMetaProperties list as the concrete properties grid; UpdateUI shows one of
      // the two depending on whether the entity is abstract.
      DataGridViewBindingManager binder = new DataGridViewBindingManager(grid, mMetaProperties);
      Type type = typeof(MetaProperty);
      ListConverter accessConverter = new ListConverter(Enum.GetValues(typeof(AccessType)),
        Editability.Optional, false);
      ListConverter dataTypeConverter = new ListConverter(mDataTypeNames, Editability.Optional, false);
      binder.Descriptors.Add(new ViewDescriptor("Include", type, "IsIncluded", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Property Name", type, "Name", DataConverter.RequiredField));
      binder.Descriptors.Add(new ViewDescriptor("Inherited", type, "IsInherited", DataConverter.DisabledBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Web Visible", type, "WebEnabledBool", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Setter Options", type, "SetterGenerationOption", SetterGenerationOptionConverter));
      binder.Descriptors.Add(new ViewDescriptor("Data Type", type, "DataTypeName", dataTypeConverter));
      binder.Descriptors.Add(new ViewDescriptor("Access Modifier", type, "AccessType", accessConverter));
      binder.Descriptors.Add(new ViewDescriptor("Read Only", type, "Readonly"));
      // Unlike the concrete grid, Nullable, Max Length and Default Value carry no converter here,
      // since abstract properties have no source column to take them from.
      binder.Descriptors.Add(new ViewDescriptor("Nullable", type, "AllowNull"));
      binder.Descriptors.Add(new ViewDescriptor("Max Length", type, "MaxLength"));
      binder.Descriptors.Add(new ViewDescriptor("Default Value", type, "DefaultValue"));
      binder.Descriptors.Add(new ViewDescriptor("SQL Insert Value", type, "SqlInsertValue"));
      binder.Descriptors.Add(new ViewDescriptor("SQL Update Value", type, "SqlUpdateValue")); 

      // The row add and delete permissions must be set after InitializeGridView, which turns both
      // off; set earlier they would be reset to false.
      InitializeGridView(grid);
      grid.MultiSelect = true;
      grid.RowHeadersVisible = true;
      grid.AllowUserToAddRows = true;
      grid.AllowUserToDeleteRows = true;
    }
    #endregion

    #region InitializeRelationPropertiesBinding

    private void InitializeRelationPropertiesBinding()
    {

      DataGridView grid = mRelationPropertiesGridView;
      // Relation properties come from mMetaRelationProperties, a separate list from the plain
      // properties, and use MetaRelationProperty descriptors.
      DataGridViewBindingManager binder = new DataGridViewBindingManager(grid, 
        mMetaRelationProperties);
      Type type = typeof(MetaRelationProperty);
      ListConverter accessConverter = new ListConverter(Enum.GetValues(typeof(AccessType)),
        Editability.Optional, false);
      binder.Descriptors.Add(new ViewDescriptor("Include", type, "IncludeInGeneratedCode"));
      binder.Descriptors.Add(new ViewDescriptor("Property Name", type, "Name", DataConverter.RequiredField));
      binder.Descriptors.Add(new ViewDescriptor("AutoUpdate Name", type, "AutoUpdateName", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Relation Name", type, "RelationName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Setter Options", type, "SetterGenerationOption", SetterGenerationOptionConverter));
      binder.Descriptors.Add(new ViewDescriptor("Data Type", type, "DataTypeName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Access Modifier", type, "AccessType", accessConverter));
      binder.Descriptors.Add(new ViewDescriptor("Read Only", type, "Readonly"));
      binder.Descriptors.Add(new ViewDescriptor("Web Visible", type, "WebEnabledBool", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Display Name", type, "DisplayName"));
      // These four columns reach into the owning MetaRelation and are disabled, so relation
      // endpoints, cardinality and join description are shown only.
      binder.Descriptors.Add(new ViewDescriptor("Parent Class Name", type, "MetaRelation.ParentClassName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Child Class Name", type, "MetaRelation.ChildClassName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Cardinality", type, "MetaRelation.Cardinality", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Joined On", type, "MetaRelation.Description", DataConverter.DisabledField));
      InitializeGridView(grid);
    }
    #endregion

    #region InitializeEnumsBinding

    private void InitializeEnumsBinding()
    {
      DataGridView grid = mEnumsGridView;
      DataGridViewBindingManager binder = new DataGridViewBindingManager(grid, 
        mMetaEnums);

      Type type = typeof(MetaEnum);
     
      // Id and Description are read only; Name and the update and visibility flags are the only
      // editable enum columns.
      binder.Descriptors.Add(new ViewDescriptor("Id", type, "Id", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Name", type, "Name", DataConverter.OptionalField));
      binder.Descriptors.Add(new ViewDescriptor("Update from description", type, "UpdateFromDescription", DataConverter.RequiredBoolean));
      binder.Descriptors.Add(new ViewDescriptor("Description", type, "Description", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Visible", type, "IsVisible", DataConverter.RequiredBoolean));
      InitializeGridView(grid);
    }
    #endregion

    #region InitializeParametersBinding
    private void InitializeParametersBinding()
    {
      DataGridView grid = mParametersGridView;
      DataGridViewBindingManager binder = new DataGridViewBindingManager(grid,
        mMetaParameters);

      Type type = typeof(MetaParameter);

      // Every parameter column is disabled, so this grid only shows the stored procedure or web
      // method signature.
      binder.Descriptors.Add(new ViewDescriptor("Parameter Name", type, "Name", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("DB Data Type", type, "DbType", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Data Type", type, "DataTypeName", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Direction", type, "Direction", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Size", type, "Size", DataConverter.DisabledField));
      binder.Descriptors.Add(new ViewDescriptor("Nullable", type, "IsNullable", DataConverter.DisabledBoolean));
      
      InitializeGridView(grid);
    }
    #endregion

    #region InitializeGridView

    /// <summary>
    /// Applies the defaults every grid shares: no added, deleted or resized rows, no row headers,
    /// movable and resizable columns, and editing as soon as a cell gets focus. Callers change
    /// individual settings after this call.
    /// </summary>
    private void InitializeGridView(DataGridView pGridView)
    {
      pGridView.ScrollBars = ScrollBars.Both;
      pGridView.AllowUserToAddRows = false;
      pGridView.AllowUserToDeleteRows = false;
      pGridView.AllowUserToResizeRows = false;
      pGridView.RowHeadersVisible = false;
      pGridView.AllowUserToOrderColumns = true;
      pGridView.AllowUserToResizeColumns = true;
      pGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing;
      pGridView.EditMode = DataGridViewEditMode.EditOnEnter;
      // Column widths are fitted to the rows present at this moment; later data does not resize
      // them unless another AutoResizeColumns call is made.
      pGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
    }
    #endregion

    #region SetterGenerationOptionConverter
    /// <summary>
    /// Lazily builds the setter-option converter on first read and caches it in
    /// mSetterGenerationOptionConverter, so every grid that asks gets the same instance.
    /// </summary>
    private ListConverter SetterGenerationOptionConverter
    {
      get
      {
        if (mSetterGenerationOptionConverter == null)
        {
          // Each pair links a SetterGenerationOption value to its display text, and the list order
          // sets the order of the choices.
          List<KeyValuePair<SetterGenerationOption, string>> pairs = new List<KeyValuePair<SetterGenerationOption, string>>();
          pairs.Add(new KeyValuePair<SetterGenerationOption, string>(SetterGenerationOption.BeforeSetValue, "BeforeSetValue"));
          pairs.Add(new KeyValuePair<SetterGenerationOption, string>(SetterGenerationOption.AfterSetValue, "AfterSetValue"));
          pairs.Add(new KeyValuePair<SetterGenerationOption, string>(SetterGenerationOption.Both, "Both"));
          pairs.Add(new KeyValuePair<SetterGenerationOption, string>(SetterGenerationOption.Neither, "Neither"));
          pairs.Add(new KeyValuePair<SetterGenerationOption, string>(SetterGenerationOption.Default, "Default"));
          mSetterGenerationOptionConverter = new ListConverter(pairs, Editability.Optional, false, "Value", "Key");
        }
        return mSetterGenerationOptionConverter;
      }
      // Assigning null makes the next read build a new converter.
      set
      {
        mSetterGenerationOptionConverter = value;
      }
    } 
    #endregion

    #region InitializeEntities

    /// <summary>
    /// Loads a mapping from pFileName, or starts a blank mapping when loading fails, then refreshes
    /// the schema, the entity selection and the tabs; the status message is set in the finally
    /// block, so a later exception still leaves a message.
    /// </summary>
    private void InitializeEntities(string pFileName)
    {
      using (new UI.WinForms.WaitCursor(this))
      {
        try
        {
          // The message and DoEventsSafely come before the load so the status text can appear
          // before the long call blocks the UI.
          SetMessage("Loading file: " + pFileName + " ... may take up to 10 seconds ...");
          DoEventsSafely();
          // Binding is suspended while the entity list is cleared and Root is replaced, and
          // resumed further down after sorting.
          EntityBindingSource.SuspendBinding();
          mMetaEntities.Clear();
          try
          {
            // CheckExpressViolation here only warns; its result is not used, and the load
            // continues either way.
            Root = OrmRoot.Initialize(pFileName);
            CheckExpressViolation();
            SetMessage("");
            // The .NET language is chosen from the file name only when the load succeeds; the
            // blank mapping built in the catch block keeps its own default.
            Root.CurrentDotNetLanguage = GetBestFitLanguage(pFileName);
          }
          catch (Exception e)
          {
            // With no inner exception this is empty, so the dialog shows the outer message
            // followed by an empty line.
            string innerEx = e.InnerException == null ? "" : e.InnerException.Message;
            MessageBox.Show(this, "Unable to initialize OM with file: " + pFileName + ".\n\n" + e.Message + "\n" + innerEx,
              "File error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // current file invalid, reset to blank
            Root = OrmRoot.Initialize("");
          }
          mUseGenericsMenuItem.Checked = Root.UseGenericsDefault;
          // Web publishing is switched off in the loaded mapping when the user is not authorized,
          // so a file saved with publishing on cannot keep it here.
          mEnableWebPublishingToolStripMenuItem.Enabled = IsAuthorizedForWebServices;
          if (!IsAuthorizedForWebServices)
          {
            Root.WebPublishing = PublishingOption.None;
            Root.StopWebPublishing();
          }
          // Sorting by ClassName happens only when entities exist, as an empty list has nothing to
          // order.
          if (mMetaEntities.Count > 0)
          {
            mMetaEntities.ApplySort("ClassName", ListSortDirection.Ascending, false);
          }
          EntityBindingSource.ResumeBinding();
          DoEventsSafely();
          // An empty file name marks a new mapping: its schema options are fetched and flagged as
          // initialized, so UpdateFromDs below does not open DbOptionsDialog for it.
          if (String.IsNullOrEmpty(Root.FileName))
          {
            OrmHelper.Instance.FetchUISchemaOptions(Root);
            Root.SchemaOptionsInitialized = true;
          }
          // UpdateFromDs must come after Root is set and before InitializeEntity, because it can
          // change the schema that the selected entity's grids show.
          UpdateFromDs();
          // Passing null keeps the binding source's current position and rebuilds the per-entity
          // views for it.
          InitializeEntity((MetaEntity)null);
          mClassTabControl.SelectedIndex = 0;
          AdjustSplitter();

          mDataSourceGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
          mClassesGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
          mClassesGridView.Refresh();
        }
        finally
        {
          // Example: a failed load leaves the blank Root built with an empty name, so the message
          // reads "New mapping created" rather than "Load complete".
          if (Root.FileName.Length > 0)
            SetMessage("Load complete: " + Root.FileName);
          else
            SetMessage("New mapping created");
        }
      }
      // These run after the wait cursor is disposed: the classes tab is selected and the file-name
      // handler is called with null arguments.
      mMainTabControl.SelectedTab = mClassesTabPage;
      FileNameChangedHandler(null, null);
    }
    #endregion

    #region UpdateFromDs
    /// <summary>
    /// Opens the schema options dialog first if Root's options are not yet set, then updates schema
    /// data for each reachable data source and rebuilds the current entity view.
    /// </summary>
    private void UpdateFromDs()
    {
      if (!Root.SchemaOptionsInitialized)
      {
        DbOptionsDialog.InitializeAndShow(this, Root);
      }
      foreach (MetaDataSource metaDataSource in mMetaDataSources)
      {
        // A data source is skipped when its connection check fails or when Root does not update
        // table schemas; no message is shown for skipped sources.
        if (metaDataSource.CheckConnection() && Root.ShouldUpdateTableSchemas)
        {
          // When keys were changed by hand, the user is asked first, with No as the default
          // button; the flag is cleared only on Yes, and the SchemaHelper call below runs in both
          // cases.
          if (metaDataSource.IgnoreSchemaUpdateSetting)
          {
            string msg = String.Format("Keys for classes in data source '{0}' have been modified from the data source schema." 
              + "\nYou may need to re-set keys if you update schema information from the data source."
              + "\n\nContinue with update for this data source?", metaDataSource.Key);
            if (MessageBox.Show(this, msg, "WebMethod Schema Modification Warning",
              MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            { 
              metaDataSource.IgnoreSchemaUpdateSetting = false;
            }
          }
          // Relation schemas are refreshed as well only when Root.ShouldUpdateRelationSchemas is
          // true.
          metaDataSource.SchemaHelper.UpdateFromDs(Root.ShouldUpdateRelationSchemas);
        }
      }
      InitializeEntity((MetaEntity)null);
      SetMessage("Updates complete");
    }
    #endregion

    #region InitializeEntity

    /// <summary>
    /// Moves EntityBindingSource to pCurrentPosition, clamped to the last entry, then empties the
    /// per-entity lists and calls UpdateUI to fill the selected tab again.
    /// </summary>
    private void InitializeEntity(int pCurrentPosition)
    {
      // Returns without work when re-entered, such as while RefreshEntities or this method already
      // holds mEntitySemaphore.Handle.
      if (mEntitySemaphore.InUse)
        return;  // we're reinitializing meta entities

      using (mEntitySemaphore.Handle)
      {
        if (pCurrentPosition != EntityBindingSource.Position)
        {
          // Example: with 5 entities and pCurrentPosition 7, the position becomes 4; with
          // pCurrentPosition 2 it becomes 2.
          if (pCurrentPosition < EntityBindingSource.Count)
            EntityBindingSource.Position = pCurrentPosition;
          else
            EntityBindingSource.Position = EntityBindingSource.Count - 1;
        }
        // The property, relation, parameter and enum lists are emptied so UpdateUI refills only
        // the tab in view for the new entity.
        mMetaProperties.Clear();
        mMetaRelationProperties.Clear();
        mMetaParameters.Clear();
        mMetaEnums.Clear();
        // Clearing the map makes ShouldUpdateTab report a change for each tab the next time a
        // non-null entity is shown, even if it is the same entity as before.
        mUpdatedTabMap.Clear();

        UpdateUI();
      }
    }
    #endregion

    #region InitializeEntity
    /// <summary>
    /// Turns an entity into a binding position: null keeps the current position, otherwise its
    /// index in mMetaEntities is used.
    /// </summary>
    private void InitializeEntity(MetaEntity pMetaEntity)
    {
      int currentPostion;
      if (pMetaEntity == null)
      {
        currentPostion = EntityBindingSource.Position;
      }
      else
      {
        // IndexOf gives -1 when the entity is not in the list, and that value is passed on
        // unchanged.
        currentPostion = mMetaEntities.IndexOf(pMetaEntity);
      }
      InitializeEntity(currentPostion);
    }
    #endregion

    #region RefreshEntities
    /// <summary>
    /// Reloads mMetaEntities with either every entity in Root or only those of the current data
    /// source, keeps the grid's chosen sort and refreshes the class combo box, all under
    /// mEntitySemaphore so InitializeEntity does not run midway.
    /// </summary>
    private void RefreshEntities()
    {
      using (mEntitySemaphore.Handle)
      {
        EntityBindingSource.SuspendBinding();
        if (mShowAllClassesCheckBox.Checked)
        {
          mMetaEntities.ReplaceRange(Root.MetaEntities);
        }
        else
        {
          mMetaEntities.ReplaceRange(CurrentMetaDataSource.GetMetaEntities());
        }
        // The data source key column is shown only in the all-classes view, where entities from
        // several sources are mixed.
        mClassesGridDataSourceKeyColumn.Visible = mShowAllClassesCheckBox.Checked;
        // The user's sort is applied again to the new entries, using the sorted column's
        // DataPropertyName and mapping the grid's SortOrder to a ListSortDirection.
        if (mClassesGridView.SortedColumn != null)
        {
          ListSortDirection sortDirection = (mClassesGridView.SortOrder == SortOrder.Ascending)
            ? ListSortDirection.Ascending : ListSortDirection.Descending;
          mMetaEntities.ApplySort(mClassesGridView.SortedColumn.DataPropertyName, sortDirection, false);
        }
        EntityBindingSource.ResumeBinding();
        mClassesGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
        // The combo box list is rebuilt after the binding resumes, so it holds the same entities
        // in the same order as the grid.
        RefreshClassCombo();
      }
    }
    #endregion

    #region RefreshClassCombo
    /// <summary>
    /// Copies mMetaEntities into the combo box's list; the combo box's DataSource must be a
    /// BindableList&lt;MetaEntity&gt;, as the cast result is used without a null check.
    /// </summary>
    private void RefreshClassCombo()
    {
      (mClassNameComboBox.DataSource as BindableList<MetaEntity>).ReplaceRange(mMetaEntities);
    }
    #endregion

    #region CheckExpressViolation
    /// <summary>
    /// Shows the express warning and returns true when the mapping breaks the express limit;
    /// returns false with no message otherwise.
    /// </summary>
    private bool CheckExpressViolation()
    {
      if (IsExpressViolation)
      {
        ShowExpressWarning();
        return true;
      }
      return false;
    }
    #endregion

    #region IsExpressViolation
    private bool IsExpressViolation
    {
      get
      {
        // Example: for an express user, 15 entities pass and 16 are a violation; for other users
        // the count is not checked.
        return AuthHelper.Instance.IsExpress && Root.MetaEntities.Count > 15;
      }
    }
    #endregion

    #region ShowExpressWarning
    /// <summary>
    /// Warns that the mapping can neither be saved nor used to generate code; the OK button is the
    /// only choice, so nothing is returned.
    /// </summary>
    private void ShowExpressWarning()
    {
      string msg = ExpressWarningMsg + "You will NOT be able to save the mapping file " + 
        Environment.NewLine + "or generate new model code.";
      System.Windows.Forms.MessageBox.Show(
        this,
        msg,
        ExpressWarningCaption,
        MessageBoxButtons.OK,
        MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Returns true only when the user presses OK; Cancel or closing the box gives false.
    /// </summary>
    private bool ShowExpressWarningAtClose()
    {
      string msg = ExpressWarningMsg + "Pending changes will not be saved.";
      return System.Windows.Forms.MessageBox.Show(
        this,
        msg,
        ExpressWarningCaption,
        MessageBoxButtons.OKCancel,
        MessageBoxIcon.Warning) == DialogResult.OK;
    }
    #endregion

    #region UpdateUI
    /// <summary>
    /// Recomputes which class tabs exist, restores the tab selection, sets whether the entity can
    /// be edited, fills the selected tab and sets the status message.
    /// </summary>
    private void UpdateUI()
    {
      // Returns when re-entered, since adding and removing tab pages below can trigger further
      // selection changes.
      if (mUISemaphore.InUse)
        return;
      // Mono's binding raises a position change while the view is built, before any model is
      // loaded; there is nothing to show then.
      if (Root == null)
        return;

      using (mUISemaphore.Handle)
      {
        MetaEntity currentEntity = CurrentEntity;
        bool haveMetas = (mMetaEntities.Count > 0);
        // Stored procedure, web method and abstract flags are all false when no entity is
        // selected, so only haveMetas decides the tab set then.
        bool isStoreProc = (currentEntity != null && currentEntity.SourceType == EntitySourceType.StoredProc);
        bool isWebMethod = (currentEntity != null && currentEntity.SourceType == EntitySourceType.WebMethod);
        bool isAbstract = (currentEntity != null && currentEntity.IsAbstract);

        int currentPageIndex = mClassTabControl.SelectedIndex;

        // Pages are placed in index order so that ShowTabPage's Insert finds the earlier pages
        // already in place.
        ShowTabPage(mClassTabPage, 0, haveMetas);
        ShowTabPage(mPropertiesTabPage, 1, haveMetas);
        ShowTabPage(mRelationPropertiesTabPage, 2, haveMetas && !isAbstract);
        ShowTabPage(mEnumsTabPage, 3, haveMetas && !isStoreProc && !isAbstract && !isWebMethod);
        // Enums and parameters both use index 3 but never show together: enums need a table-like
        // entity, parameters need a stored procedure or web method, and an abstract entity gets
        // neither.
        ShowTabPage(mParametersTabPage, 3, haveMetas && (isStoreProc || isWebMethod));

        // The old index is restored, not the old page. Example: on index 3 (enums), switching to
        // an abstract entity leaves two pages, so index 0 is selected.
        if (mClassTabControl.TabPages.Count > currentPageIndex && currentPageIndex != -1)
        {
          mClassTabControl.SelectedIndex = currentPageIndex;
        }
        else
        {
          // With every page hidden there is no first page to select (Mono's tab control would then
          // fail on SelectedTab instead of answering null).
          mClassTabControl.SelectedIndex = mClassTabControl.TabPages.Count > 0 ? 0 : -1;
        }
        TabPage currentClassPage = mClassTabControl.SelectedTab;

        // The web column is shown whenever Root has web publishing enabled, before the null-entity
        // return, so it is set even when no entity is selected.
        mClassesGridView.Columns["WebEnabled"].Visible = Root.EnableWebPublishing;

        // With no entity selected, the controls and messages below keep their previous state.
        if (currentEntity == null)
        {
          return;
        }

        // If the data source is invalid, enable the controls so that the Dataview can be updated without
        // having to modify every single class or load a new mapping file
        bool enableControls = (currentEntity.IsAbstract
          || Root.ShouldUpdateTableSchemas == false
          || (String.IsNullOrEmpty(CurrentMetaDataSource.Status) && currentEntity.CheckConnection()
            && currentEntity.IsValidated));
        // Example: a non-abstract entity on a source with a non-empty Status, while schemas are
        // being validated, gives false and locks the class grid columns and all five tab pages.
        mClassesGridView.Columns["ClassName"].ReadOnly = !enableControls;
        mClassesGridView.Columns["UseGenerics"].ReadOnly = !enableControls;
        mClassesGridView.Columns["WebEnabled"].ReadOnly = !enableControls;
        mClassTabPage.Enabled = enableControls;
        mEnumsTabPage.Enabled = enableControls;
        mPropertiesTabPage.Enabled = enableControls;
        mRelationPropertiesTabPage.Enabled = enableControls;
        mParametersTabPage.Enabled = enableControls;
        // Keeps the class combo box showing the entity selected in the grid.
        mClassNameComboBox.SelectedItem = currentEntity;

        // Both class-name menu items are hidden here on every pass with an entity.
        mClassNameToDbNameMenuItem.Visible = false;
        mClassNameToPascalCaseMenuItem.Visible = false;

        UpdatePropertiesMenus(currentClassPage);
        mSourceNameDataLabel.Visible = !currentEntity.IsAbstract;

        // Only the selected tab is filled, and abstract entities use the abstract-properties grid
        // on the properties tab.
        if (currentClassPage == mClassTabPage)
        {
          ShowTabMetaEntity();
        }
        else if (currentClassPage == mPropertiesTabPage)
        {
          if (currentEntity.IsAbstract)
            ShowTabMetaAbstractProperties();
          else
            ShowTabMetaProperties();
        }
        else if (currentClassPage == mRelationPropertiesTabPage)
        {
          ShowTabMetaRelationProperties();
        }
        else if (currentClassPage == mEnumsTabPage)
        {
          ShowTabMetaEnums(false);
        }
        else if (currentClassPage == mParametersTabPage)
        {
          ShowTabMetaParameters();
        }

        // The message explains the lock in priority order: data source status first, then a
        // per-class schema error, then a missing mapping, and finally an unreachable connection.
        if (enableControls)
        {
          if (Root.ShouldUpdateTableSchemas)
            SetMessage("");
          else
            SetMessage("OM schema changes are not being validated - Edit at your own risk");
        }
        else
        {
          if (!String.IsNullOrEmpty(CurrentMetaDataSource.Status))
          {
            SetMessage(CurrentMetaDataSource.Status);
          }
          else if (currentEntity.CheckConnection())
          {
            if (currentEntity.ErrorMessage.Length > 0)
            {
              string msg = String.Format("This class is not editable because of a mapping error: Cannot access schema information about '{0}'. \nADO.NET reported: \"{1}\"",
                  currentEntity.ClassName, currentEntity.ErrorMessage);
              SetMessage(msg);
            }
            else
              SetMessage("This mapping is not editable because it cannot be found on the current data source");
          }
          else
            SetMessage("The current data source connection is invalid or the data source is unavailable");
        }
      }
    }
    #endregion

    #region UpdatePropertiesMenus

    /// <summary>
    /// Gives the shared context menu to whichever properties grid is shown and enables the property
    /// menu items only on the properties tab.
    /// </summary>
    private void UpdatePropertiesMenus(TabPage pCurrentTabPage)
    {
      bool inPropertiesTab = (pCurrentTabPage == mPropertiesTabPage);
      bool isAbstract = (CurrentEntity != null && CurrentEntity.IsAbstract);
      if (inPropertiesTab)
      {
        // The menu goes to the abstract grid for abstract entities and to the concrete grid
        // otherwise, since both sit on the same tab.
        if (isAbstract)
          mAbstractPropertiesGridView.ContextMenuStrip = mContextMenuStrip;
        else                
          mPropertiesGridView.ContextMenuStrip = mContextMenuStrip;
      }
      mPropertyNameToDbNameMenuItem.Enabled = inPropertiesTab;
      mPropertyNameToPascalCaseMenuItem.Enabled = inPropertiesTab;
      mPropertyDatatypeSynchronizedMenuItem.Enabled = inPropertiesTab;

      mCopyPropertiesMenuItem.Enabled = inPropertiesTab;
      // Paste and cut are enabled only for abstract entities, whose grid is the one that allows
      // added and deleted rows.
      mPastePropertiesMenuItem.Enabled = inPropertiesTab && isAbstract;
      mCutPropertiesMenuItem.Enabled = inPropertiesTab && isAbstract;
    }
    #endregion

    #region ShouldUpdateTab

    /// <summary>
    /// Returns true once each time the selected tab comes to show an entity other than the one
    /// recorded for it, and records the new entity.
    /// </summary>
    private bool ShouldUpdateTab()
    {
      TabPage currentTab = mClassTabControl.SelectedTab;
      if (currentTab == null)
        return false;
      MetaEntity currentEntity = CurrentEntity;
      MetaEntity oldEntity;
      // A tab with no entry yields null, so a null current entity on a fresh tab gives false and a
      // non-null one gives true.
      mUpdatedTabMap.TryGetValue(currentTab, out oldEntity);
      if (oldEntity != currentEntity)
      {
        mUpdatedTabMap[currentTab] = currentEntity;
        return true;
      }
      return false;
    }
    #endregion

    #region ShowTabPage

    /// <summary>
    /// Adds pTabPage at pIndex when pShow is true and the page is absent, or removes it when pShow
    /// is false; a page already in the right state is left alone.
    /// </summary>
    private void ShowTabPage(TabPage pTabPage, int pIndex, bool pShow)
    {
      if (pShow)
      {
        if (!mClassTabControl.TabPages.Contains(pTabPage))
        {
          // When fewer pages exist than pIndex, the page is added at the end. Example: with only
          // page 0 present, showing at index 2 places the page at index 1.
          if (mClassTabControl.TabPages.Count > pIndex)
            mClassTabControl.TabPages.Insert(pIndex, pTabPage);
          else
            mClassTabControl.TabPages.Add(pTabPage);
        }
      }
      else
      {
        if (mClassTabControl.TabPages.Contains(pTabPage))
          mClassTabControl.TabPages.Remove(pTabPage);
      }
    } 
    #endregion
  }
}
