/*
 * Drives the entity generator dialog's tabs, exit and save prompts, and the sub-dialogs that add
 * or change entities. Each ShowTab method fills the tab for CurrentEntity. Most first check
 * ShouldUpdateTab and stop early when no full rebuild is due. mMetaProperties is shared by the
 * concrete, abstract and setter-option refreshes. Tables, procedures and web methods picked in the
 * add dialogs go through AddMetaXxxEntity, then AddEntity, then UpdateEntity, which loads schema
 * from the data source and recomputes relations. Saving runs in this order: SaveCore commits
 * edits, validates, picks a file, checks the project language, writes the mapping and, when asked,
 * generates code, undoing the save if generation is cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using FensaFen.DevTools.DTE;
using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.UI.WinForms.DotnetControls;
using FensaFen.Util;
using EnvDTE80;

namespace FensaFen.DevTools.Orm {

  public partial class EntityGeneratorDialog : Form {

    #region ShowTab

    /// <summary>
    /// An entity is concrete when it is neither abstract nor a web method; only concrete entities
    /// show the concurrency column and SQL where clause. For example, an abstract entity hides the
    /// plural name and column selection and shows its subclasses instead.
    /// </summary>
    private void ShowTabMetaEntity() {
      var metaEntity = CurrentEntity;
      var isConcrete = !metaEntity.IsAbstract && metaEntity.SourceType != EntitySourceType.WebMethod;

      // With no full rebuild due, only the concurrency column's choices are rebuilt, so they still
      // match the entity's current properties.
      if (!ShouldUpdateTab()) {
        if (isConcrete) {
          (mEntityBinder.Descriptors.Get(mConcurrencyColumnComboBox).DataConverter as ListConverter).SetList(BuildEntityColumnNameConverter(metaEntity).List);
        }
        return;
      }

      mPluralClassNameLabel.Visible = !metaEntity.IsAbstract;
      mPluralClassNameTextBox.Visible = !metaEntity.IsAbstract;
      mConcurrencyColumnLabel.Visible = isConcrete;
      mConcurrencyColumnComboBox.Visible = isConcrete;
      mSqlWhereClauseLabel.Visible = isConcrete;
      mSqlWhereClauseTextBox.Visible = isConcrete;
      mColumnSelectionOptionsLabel.Visible = !metaEntity.IsAbstract;
      mColumnSelectionOptionsComboBox.Visible = !metaEntity.IsAbstract;
      mSubclassesLabel.Visible = metaEntity.IsAbstract;
      mSubclassesListBox.Visible = metaEntity.IsAbstract;

      // Entities with no source or a web-method source get Disabled for column selection,
      // concurrency column and where clause; all others get Optional.
      var editability = metaEntity.SourceType == EntitySourceType.None || metaEntity.SourceType == EntitySourceType.WebMethod
      ? Editability.Disabled : Editability.Optional;

      var cbd = mEntityBinder.Descriptors.Get(mColumnSelectionOptionsComboBox);
      cbd.DataConverter.Editability = editability;


      // The concurrency descriptor is registered the first time this runs; after that only its
      // converter is replaced, because the column list is built per entity. It binds to the path
      // MetaTable.SqlConcurrencyColumnName.
      cbd = mEntityBinder.Descriptors.Get(mConcurrencyColumnComboBox);
      var lc = BuildEntityColumnNameConverter(metaEntity);
      if (cbd == null) {
        cbd = mEntityBinder.Descriptors.Add(mConcurrencyColumnComboBox, new ViewDescriptor("Concurrency Column", typeof(MetaEntity), "MetaTable.SqlConcurrencyColumnName", lc));
      } else {
        cbd.DataConverter = lc;
      }
      cbd.DataConverter.Editability = editability;

      cbd = mEntityBinder.Descriptors.Get(mBaseClassComboBox);
      // Base-class choices come from the entity itself; the combo shows ClassName and stores
      // ClassId into BaseClassId. CancelEditOnError is set only when the descriptor is first
      // added.
      var bc = new ListConverter(metaEntity.GetPossibleBaseClasses(), Editability.Optional, false, "ClassName", "ClassId");
      if (cbd == null) {
        cbd = mEntityBinder.Descriptors.Add(mBaseClassComboBox, new ViewDescriptor("BaseClass", typeof(MetaEntity), "BaseClassId", bc));
        cbd.CancelEditOnError = true;
      } else {
        cbd.DataConverter = bc;
      }

      // Passing true to GetSubclassEntities decides which subclasses fill the read-only list shown
      // for abstract entities.
      mSubclassesListBox.DataSource = metaEntity.GetSubclassEntities(true);
      mSubclassesListBox.DisplayMember = "ClassName";

      mSubclassesListBox.BackColor = mStatusStrip.BackColor;

      cbd = mEntityBinder.Descriptors.Get(mSqlWhereClauseTextBox);
      cbd.DataConverter.Editability = editability;
    }

    /// <summary>
    /// Shows the concrete properties grid in place of the abstract one. The setter-option refresh
    /// runs before the ShouldUpdateTab check, so property rows reload even when the rest of the tab
    /// is left alone.
    /// </summary>
    private void ShowTabMetaProperties() {
      mAbstractPropertiesGridView.Visible = false;
      mPropertiesGridView.Dock = DockStyle.Fill;
      mPropertiesGridView.Visible = true;

      var metaEntity = CurrentEntity;

      ShowSetterGenerationOptionProperty(mPropertiesGridView, metaEntity);

      if (!ShouldUpdateTab()) { return; }

      // editable is fixed at true, so each ternary below resolves to Optional and both Source
      // columns stay visible.
      var editable = true;
      var isTableOrView = metaEntity != null && (metaEntity.SourceType == EntitySourceType.Table || metaEntity.SourceType == EntitySourceType.View);

      DataGridViewBindingDescriptor cbd;
      cbd = mPropertyBinder.Descriptors.Get("DataTypeName");
      cbd.DataConverter.Editability = editable ? Editability.Optional : Editability.ReadOnly;

      cbd = mPropertyBinder.Descriptors.Get("SourceDataTypeName");
      cbd.Column.Visible = editable;

      cbd = mPropertyBinder.Descriptors.Get("AllowNull");
      cbd.DataConverter.Editability = editable ? Editability.Optional : Editability.ReadOnly;

      cbd = mPropertyBinder.Descriptors.Get("SourceAllowNull");
      cbd.Column.Visible = editable;

      // NEW - WebEnabled
      cbd = mPropertyBinder.Descriptors.Get("WebEnabledBool");
      // The WebEnabledBool column is hidden only when the entity's WebEnabled is No.
      cbd.Column.Visible = metaEntity.WebEnabled != WebEnabledOption.No;
      cbd.DataConverter.Editability = editable ? Editability.Optional : Editability.ReadOnly;

      // Tables and views show IsIncluded, SqlInsertValue, SqlUpdateValue and MaxLength. Other
      // sources hide the first three, and web methods also hide MaxLength. For procedures,
      // MaxLength keeps whatever visibility it already had.
      cbd = mPropertyBinder.Descriptors.Get("IsIncluded");
      if (!isTableOrView) {
        // hide the "IsIncluded" column if its source entity cannot succh include/exclude items dynamically.
        cbd.Column.Visible = false;
        mPropertiesGridView.Columns["SqlInsertValue"].Visible = false;
        mPropertiesGridView.Columns["SqlUpdateValue"].Visible = false;
        if (metaEntity.SourceType == EntitySourceType.WebMethod) {
          mPropertiesGridView.Columns["MaxLength"].Visible = false;
        }
      } else {
        cbd.Column.Visible = true;
        mPropertiesGridView.Columns["SqlInsertValue"].Visible = true;
        mPropertiesGridView.Columns["SqlUpdateValue"].Visible = true;
        mPropertiesGridView.Columns["MaxLength"].Visible = true;
      }

      cbd = mPropertyBinder.Descriptors.Get("IsPrimaryKeyColumn");
      cbd.DataConverter.Editability = editable ? Editability.Optional : Editability.Disabled;

      // The shared property list is reloaded after the column settings, then columns are sized to
      // the cells on screen.
      mMetaProperties.ReplaceRange(metaEntity.MetaProperties);
      mPropertiesGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// Swaps the visible grid to the abstract properties grid and enables the two renaming menu
    /// items. The context menu is attached to mPropertiesGridView.
    /// </summary>
    private void ShowTabMetaAbstractProperties() {
      mPropertiesGridView.ContextMenuStrip = mContextMenuStrip;
      mPropertiesGridView.Visible = false;
      mAbstractPropertiesGridView.Dock = DockStyle.Fill;
      mAbstractPropertiesGridView.Visible = true;

      var metaEntity = CurrentEntity;

      ShowSetterGenerationOptionProperty(mAbstractPropertiesGridView, metaEntity);

      if (!ShouldUpdateTab()) { return; }

      mPropertyNameToDbNameMenuItem.Enabled = true;
      mPropertyNameToPascalCaseMenuItem.Enabled = true;

      // NEW - WebEnabled
      mAbstractPropertiesGridView.Columns["WebEnabledBool"].Visible = metaEntity.WebEnabled != WebEnabledOption.No;

      mMetaProperties.ReplaceRange(metaEntity.MetaProperties);
      mAbstractPropertiesGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
      mAbstractPropertiesGridView.Refresh();
    }

    /// <summary>
    /// The SetterGenerationOption column shows only when Root.EnableDefaultVerification is set. It
    /// always reloads mMetaProperties from the entity, whichever grid is passed.
    /// </summary>
    private void ShowSetterGenerationOptionProperty(System.Windows.Forms.DataGridView pDataGridView, MetaEntity pMetaEntity) {
      DataGridViewColumn col = pDataGridView.Columns["SetterGenerationOption"];
      col.Visible = Root.EnableDefaultVerification;
      col.ToolTipText = "Property Setter Generation Options";

      mMetaProperties.ReplaceRange(pMetaEntity.MetaProperties);
      pDataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
      pDataGridView.Refresh();
    }

    /// <summary>
    /// The relation grid shows WebEnabledBool unless WebEnabled is No and is filled from the
    /// entity's relation properties.
    /// </summary>
    private void ShowTabMetaRelationProperties() {
      var metaEntity = CurrentEntity;

      ShowSetterGenerationOptionProperty(mRelationPropertiesGridView, metaEntity);

      if (!ShouldUpdateTab()) { return; }

      // NEW - WebEnabled
      mRelationPropertiesGridView.Columns["WebEnabledBool"].Visible = metaEntity.WebEnabled != WebEnabledOption.No;

      mMetaRelationProperties.ReplaceRange(metaEntity.MetaRelationProperties);
      mRelationPropertiesGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// The enum description converter is rebuilt for enum entities on every call, and for other
    /// entities only when forced or when an update is due. The grid contents and enabled state
    /// change only when forced or due.
    /// </summary>
    private void ShowTabMetaEnums(bool pForceUpdate) {
      var metaEntity = CurrentEntity;

      var update = ShouldUpdateTab();

      if (metaEntity.IsEnumEntity || pForceUpdate || update) {
        var cbd = mEntityBinder.Descriptors.Get(mEnumDescriptionColumnComboBox);
        var lc = BuildEntityColumnNameConverter(metaEntity);
        if (cbd == null) {
          mEntityBinder.Descriptors.Add(mEnumDescriptionColumnComboBox, new ViewDescriptor("Enum Name ColumnName", typeof(MetaEntity), "MetaTable.EnumDescriptionColumnName", lc));
        } else {
          cbd.DataConverter = lc;
        }

        // Refreshing the enum id descriptor makes its label show the value for the rebuilt
        // converter's entity.
        cbd = mEntityBinder.Descriptors.Get(mEnumIdColumnLabel);
        cbd.Refresh();
      }

      if (!pForceUpdate && !update) { return; }

      // The enum grid and description combo stay visible but are disabled for entities that are
      // not enum entities.
      mEnumsGridView.Enabled = metaEntity.IsEnumEntity;
      mEnumDescriptionColumnComboBox.Enabled = metaEntity.IsEnumEntity;
      mMetaEnums.ReplaceRange(metaEntity.MetaEnums);
      mEnumsGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    /// <summary>
    /// Web methods show only DataTypeName among these columns; every other source shows DbType,
    /// Size, Direction and IsNullable and hides DataTypeName.
    /// </summary>
    private void ShowTabMetaParameters() {
      // prevent within-tab refreshes.
      if (!ShouldUpdateTab()) { return; }

      var metaEntity = CurrentEntity;

      if (metaEntity != null && metaEntity.SourceType == EntitySourceType.WebMethod) {
        mParametersGridView.Columns["DataTypeName"].Visible = true;
        mParametersGridView.Columns["DbType"].Visible = false;
        mParametersGridView.Columns["Size"].Visible = false;
        mParametersGridView.Columns["Direction"].Visible = false;
        mParametersGridView.Columns["IsNullable"].Visible = false;
      } else {
        mParametersGridView.Columns["DataTypeName"].Visible = false;
        mParametersGridView.Columns["DbType"].Visible = true;
        mParametersGridView.Columns["Size"].Visible = true;
        mParametersGridView.Columns["Direction"].Visible = true;
        mParametersGridView.Columns["IsNullable"].Visible = true;
      }

      mMetaParameters.ReplaceRange(metaEntity.MetaParameters);

      mParametersGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }
    
    /// <summary>
    /// Copies the entity's properties into a new list and appends one new MetaProperty at the end.
    /// For properties Id and Name the list holds three entries, the last being the added one. Each
    /// entry shows Name and stores RdbColumnName.
    /// </summary>
    private ListConverter BuildEntityColumnNameConverter(MetaEntity pMetaEntity) {
      var list = new List<MetaProperty>(pMetaEntity.MetaProperties) { new MetaProperty() };
      var entityColumnNameConverter = new ListConverter(list, Editability.Optional, true, "Name", "RdbColumnName");
      return entityColumnNameConverter;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Pending edits are committed first so AnyModified includes a cell still being edited.
    /// Unchanged data closes at once, and an express violation is handled by its own warning. Yes
    /// saves, generating only if the generate-after-save item is checked, and the dialog closes
    /// only if the save succeeds. Cancel keeps it open, and No closes it and discards changes.
    /// </summary>
    private bool AllowExit() {
      CompletePendingEdits();
      if (!AnyModified) return true;

      if (IsExpressViolation){
        return ShowExpressWarningAtClose();
      }
      
      DialogResult result =
        MessageBox.Show(this, "Changes have not been saved.\n\nDo you want to save?", "Save Changes",
          MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

      if (result == DialogResult.Yes) {
        return Save(false, mGenerateAfterSaveMenuItem.Checked);
      }
      if (result == DialogResult.Cancel) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns true when nothing is modified or the user agrees to discard changes; any other
    /// answer blocks the action.
    /// </summary>
    private bool LoseChanges() {
      if (!AnyModified) return true;
      DialogResult result =
         MessageBox.Show(this, "Your pending modifications will be lost if you continue.\n\nDo you want to discard your changes?", "Lose Changes",
          MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
      return result == DialogResult.Yes;
    }

    /// <summary>
    /// Edits the connection string through a temporary .udl file. The file gets two header lines
    /// plus the current string, or a default provider line when the string is null or empty. The
    /// file is opened with its associated program, this waits until that program exits, and then
    /// the result is read back.
    /// </summary>
    private static void ShowDataBaseConnectionDialog(MetaDataSource pMetaDataSource) {
      var connectionString = pMetaDataSource.ConnectionString;
      var udlFileName = Path.Combine(Path.GetTempPath(), "FensaFen.udl");

      var text = "[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n";

      if (connectionString != null && connectionString.Length > 0)
      {
        text = text + connectionString + "\r\n";
        // The file is written as Unicode text.
        FileFns.WriteTextFile(udlFileName, text, System.Text.Encoding.Unicode);
      }
      else
      {
        if (File.Exists(udlFileName)) {
          File.Delete(udlFileName);
        }
        text += "Provider=MSDASQL.1;Persist Security Info=False\r\n";
        FileFns.WriteTextFile(udlFileName, text, System.Text.Encoding.Unicode);
      }

      // Only FileName is set, so the .udl file is opened by the program the system associates with
      // it, and WaitForExit blocks the dialog until that program closes.
      var datalink = new Process { StartInfo = { FileName = udlFileName } };
      datalink.Start();
      datalink.WaitForExit();
      text = FileFns.ReadTextFile(udlFileName);
      // Splitting on the carriage return gives "[oledb]", then the comment line with a leading
      // newline, then the connection string with a leading newline.
      var parts = text.Split('\r');
      // With fewer than three pieces the string is cleared here and the method returns before
      // parts[2] is read.
      if (parts.Length < 3) {
        File.Delete(udlFileName);	
        pMetaDataSource.ConnectionString = string.Empty;
        return;
      }
      // The third piece starts with the newline left by the split, which Remove(0, 1) strips. For
      // example, "\nProvider=X;Data Source=Y" becomes "Provider=X;Data Source=Y".
      pMetaDataSource.ConnectionString = parts[2].Remove(0, 1);
    }

    /// <summary>
    /// Nothing changes if the dialog is cancelled. Otherwise the WSDL becomes the connection
    /// string, the web folder is replaced only when non-empty, and the proxy type follows the WCF
    /// choice.
    /// </summary>
    private void ShowWebServiceConnectionDialog(MetaDataSource pMetaDataSource) {
      using (var dialog = new AddWebServiceDialog()) {
        using (new WaitCursor(this)) {
          dialog.InitializeData(pMetaDataSource.Root, pMetaDataSource);
        }
        if (dialog.ShowDialog(this) == DialogResult.Cancel) return;  // cancel out
        // set the connectionstring to the Wsdl
        pMetaDataSource.ConnectionString = dialog.Wsdl;
        if (dialog.WebFolder.Length > 0) pMetaDataSource.WebServiceFolder = dialog.WebFolder;
        pMetaDataSource.ProxyType = dialog.UseWcf ? ServiceProxyType.Wcf : ServiceProxyType.Classic;
      }
    }

    /// <summary>
    /// An unsaved mapping proposes the namespace as its file name in the selected project's folder,
    /// and a saved one proposes its current path. Returns false if the user cancels.
    /// FileNameChangedHandler runs only after Root.FileName is set.
    /// </summary>
    private bool SaveDialog() {
      mSaveFileDialog.Filter = "Mapping files (*.orm)|*.orm|All files (*.*)|*.*";
      if (string.IsNullOrEmpty(Root.FileName)) {
        mSaveFileDialog.FileName = Root.Namespace;
        mSaveFileDialog.InitialDirectory = SelectedProjectDirectory; 
      } else {
        mSaveFileDialog.FileName = Root.FileName;
      }
      if (mSaveFileDialog.ShowDialog()!=DialogResult.OK) return false;
      string name = mSaveFileDialog.FileName;
      // If the chosen file name equals the namespace exactly, DefaultExt is appended. For example,
      // namespace My.Models with DefaultExt orm turns "...\My.Models" into "...\My.Models.orm".
      if (Path.GetFileName(name) == Root.Namespace) 
        name = string.Format("{0}.{1}", mSaveFileDialog.FileName, mSaveFileDialog.DefaultExt);
      Root.FileName = name;
      FileNameChangedHandler(this, EventArgs.Empty);
      return true;
    }

    /// <summary>
    /// Returns an empty string when no DTE instance is available; otherwise returns the helper's
    /// selected project directory.
    /// </summary>
    private string SelectedProjectDirectory {
      get {
        string result = "";
        DTE2 dte = DTEHelper.GetCurrentDTE();
        if (dte != null) {
          DTEHelper helper = new DTEHelper(dte);
          result = helper.SelectedProjectDirectory;
        }
        return result;
      }
    }


    /// <summary>
    /// Sorts the caller's list in place by ClassName, lists each name on its own indented line, and
    /// adds a note when dependents were included. Returns false only when the user answers No.
    /// </summary>
    private bool ConfirmEntitySelection(string pConfirmQuestion, string pTitle, List<MetaEntity> pEntities, bool pDependenciesIncluded) {
      // sort names
      System.Text.StringBuilder names = new System.Text.StringBuilder();
      pEntities.Sort(new PropertyComparer<MetaEntity>("ClassName", ListSortDirection.Ascending));
      foreach (MetaEntity item in pEntities) {
        names.AppendFormat("   {0}\n", item.ClassName);
      }
      string showIncluded = string.Empty;
      if (pDependenciesIncluded)
        showIncluded = "\n\nWebMethod dependent objects have been included in this list.";

      // pConfirmQuestion is joined into the format string itself, ahead of the {0} list and {1}
      // note placeholders.
      string msg = string.Format(pConfirmQuestion + "\n\n{0}\n" +
          "\nAre you sure?{1}",
          names.ToString(), showIncluded);
      if (MessageBox.Show(this, msg, pTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
        return false;
      return true;
    }

    /// <summary>
    /// If loading the schema fails, an error box is shown, the message is traced and nothing is
    /// added. Each selected item is then added: a MetaTable becomes a table entity, and anything
    /// else is cast to MetaProcedure.
    /// </summary>
    private void OpenAddTableDialog() {
      using (AddTableDialog addTableDialog = new AddTableDialog()) {
        using (new WaitCursor(this)) {
          try {
            addTableDialog.InitializeData(this.CurrentMetaDataSource, this.mMetaEntities, this.mShowSystemObjects);
          } catch (Exception ex) {
            MessageBox.Show(this, "An error occurred while retrieving the schema information for this provider.\nThe provider and/or database may not be supported. \nContact support@toolvendor.example for more information.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            TraceFns.WriteLine(ex.Message);
            return;
          }
        }
        if (addTableDialog.ShowDialog(this) == DialogResult.Cancel) {
          return;
        }
        DoEventsSafely();
        MetaEntity last = null;
        // A failed item is traced and skipped, because UpdateEntity has already removed it and
        // shown its own message. last keeps the most recent success, so one bad item does not stop
        // the rest.
        foreach (object item in addTableDialog.Selected) {
          try {
            if (item is MetaTable) last = AddMetaTableEntity((MetaTable)item);
            else last = AddMetaProcedureEntity((MetaProcedure)item);   // procedure,tableFunction or view
          } catch (Exception e) {
            TraceFns.WriteLine(e.Message);
          }
        }
        // When no item was added, the entity list is left as it is. Verification marks are applied
        // to the last added entity only, and that entity is then selected.
        if (last == null) return;
        Root.MarkPropertiesWithVerificationOptions(last);
        RefreshEntities();
        InitializeEntity(last);
      }
    }

    /// <summary>
    /// Only MetaWebMethod items marked IsBase are used. Each of their response types becomes its
    /// own entity.
    /// </summary>
    void OpenAddWebMethodDialog() {
      using (AddWebMethodDialog addWebMethodDialog = new AddWebMethodDialog()) {
        using (new WaitCursor(this)) {
          addWebMethodDialog.InitializeData(CurrentMetaDataSource, mMetaEntities);
        }
        if (addWebMethodDialog.ShowDialog(this) == DialogResult.Cancel) {
          return;
        }
        DoEventsSafely();
        var lastEntity = default(MetaEntity);
        var sp = CurrentMetaDataSource.SchemaHelper.SchemaProvider as WsSchemaProvider;
        IList retrievedWebMethods = null;
        try {
          // Reading Selected is wrapped in a try/catch because an exception there aborts with a
          // message before any entity is added.
          retrievedWebMethods = addWebMethodDialog.Selected;
        } catch (Exception ex) {
          MessageBox.Show(this, ex.Message, "Error retrieving web methods", MessageBoxButtons.OK);
          return;
        }
        foreach (var item in retrievedWebMethods) {
          // One try/catch covers a whole web method, so an error on one response type skips that
          // method's remaining response types and moves on to the next item.
          try {
            if (item is MetaWebMethod) {
              var wm = item as MetaWebMethod;
              if (wm.IsBase) {
                foreach (string responseType in wm.ResponseList) {
                  var childWm = new MetaWebMethod();
                  childWm.Service = wm.Service;
                  childWm.WebMethodName = wm.WebMethodName;
                  childWm.ResponseTypeName = responseType;
                  childWm.ProxyName = wm.ProxyName;
                  // IsRoot is set when the response type equals the first entry. For a
                  // ResponseList of [A, B], A is the root and B is not.
                  childWm.IsRoot = responseType == wm.ResponseList[0];
                  // Dependent children and the SOAP header come from the web-service schema
                  // provider, and are set before the entity is added and loaded from schema.
                  childWm.SetDependentChildren(sp.GetChildren(childWm));
                  sp.SetSoapHeader(childWm);
                  lastEntity = AddMetaWebMethodEntity(childWm);
                }
              }
            }
          } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Error retrieving web methods", MessageBoxButtons.OK);
          }
        }
        if (lastEntity == null) return;
        RefreshEntities();
        // After adding web methods, the first entity is selected rather than the last one added.
        InitializeEntity(0);
      }
    }

    /// <summary>
    /// Edits are committed before the dialog opens, and nothing happens without a current entity.
    /// Cancelling changes nothing; otherwise relation properties are recomputed for the whole root,
    /// the entity view is reinitialized and the class grid is redrawn.
    /// </summary>
    private void ShowRelationsDialog(MetaRelation pRelation) {
      CompletePendingEdits();
      if (CurrentEntity == null) { return; }
      using (var dialog = new MetaRelationDialog()) {
        dialog.Initialize(Root, pRelation);
        if (dialog.ShowDialog(this) == DialogResult.Cancel) return; // cancel out
      }
      DoEventsSafely();
      Root.UpdateAllRelationProperties();
      InitializeEntity(null);
      mClassesGridView.Refresh();
    }

    /// <summary>
    /// The dialog's result is ignored; the options it changes are applied through the Root passed
    /// in.
    /// </summary>
    private void ShowWebPublishingOptionsDialog() {
      using (var dialog = new WebPublishingOptionsDialog()) {
        using (new WaitCursor(this)) {
          dialog.Initialize(Root);
          dialog.ShowDialog(this);
        }
      }
    }

    /// <summary>
    /// The dialog result is returned so the caller can act on OK or Cancel.
    /// </summary>
    private DialogResult ShowVerificationOptionsDialog() {
      using (var dialog = new VerificationOptionsDialog()) {
        using (new WaitCursor(this)) {
          dialog.Initialize(Root);
          var result = dialog.ShowDialog(this);
          return result;
        }
      }
    }

    #endregion

    #region Private Methods: EntityManagerCode

    /// <summary>
    /// The new entity belongs to the current data source and holds a MetaTable built from the
    /// selected one.
    /// </summary>
    private MetaEntity AddMetaTableEntity(MetaTable pMetaTable) {
      using (new WaitCursor(this)) {
        var metaEntity = new MetaEntity(CurrentMetaDataSource.DataSourceId);
        metaEntity.MetaTable = new MetaTable(pMetaTable);
        return AddEntity(metaEntity);
      }
    }

    /// <summary>
    /// Procedures, table functions and views selected in the add dialog all go through this path.
    /// </summary>
    private MetaEntity AddMetaProcedureEntity(MetaProcedure pMetaProcedure) {
      using (new WaitCursor(this)) {
        var metaEntity = new MetaEntity(CurrentMetaDataSource.DataSourceId);
        metaEntity.MetaProcedure = new MetaProcedure(pMetaProcedure); // procedure, tableFunction or view
        return AddEntity(metaEntity);
      }
    }

    /// <summary>
    /// A web method whose response type already names an entity in this data source reloads that
    /// entity in Update mode. Only new response types add a new entity.
    /// </summary>
    private MetaEntity AddMetaWebMethodEntity(MetaWebMethod pMetaWebMethod) {
      using (new WaitCursor(this)) {
        // test if there is already an entity defined for the web method
        var metaEntity = CurrentMetaDataSource.GetEntityBySourceName(pMetaWebMethod.ResponseTypeName);
        if (metaEntity != null) {
          // just update the current entity without adding users edits
          return UpdateEntity(metaEntity, SchemaHelper.UpdateFromDsType.Update);
        } else {
          metaEntity = new MetaEntity(CurrentMetaDataSource.DataSourceId);
          metaEntity.MetaWebMethod = new MetaWebMethod(pMetaWebMethod);
          return AddEntity(metaEntity);
        }
      }
    }

    /// <summary>
    /// The entity takes its naming mode from the Pascal-casing menu item and is added to Root
    /// before loading its schema, so UpdateEntity can remove it again if loading fails.
    /// </summary>
    private MetaEntity AddEntity(MetaEntity pMetaEntity) {
      pMetaEntity.AutoPropertyNaming = mUsePascalCasingMenuItem.Checked;
      Root.MetaEntities.Add(pMetaEntity);
      return UpdateEntity(pMetaEntity, SchemaHelper.UpdateFromDsType.Add);
    }

    /// <summary>
    /// Abstract entities skip the schema lookup. A failed lookup removes the entity from Root in
    /// both Add and Update modes, shows which source was skipped and rethrows to the caller's
    /// handler.
    /// </summary>
    private MetaEntity UpdateEntity(MetaEntity pMetaEntity, SchemaHelper.UpdateFromDsType pType) {
      if (!pMetaEntity.IsAbstract) {
        // must update EntityFromRdb first.
        try {
          CurrentMetaDataSource.SchemaHelper.UpdateFromDs(pMetaEntity, Root.ShouldUpdateRelationSchemas, pType);
        } catch (Exception ex) {
          Root.MetaEntities.Remove(pMetaEntity);
          MessageBox.Show(this, "Unable to correctly look up MetaData for " + pMetaEntity.SourceName, "Skipped");
          throw ex;
        }
      }
      // Update all relations after changing any entity.  This also synchronizes the valid entity lists in the UI converters
      Root.UpdateAllRelationProperties();
      // Every successful call marks the entity modified and resets UseGenerics to Root's default,
      // including reloads of existing entities.
      pMetaEntity.Modified = true;

      pMetaEntity.UseGenerics = Root.UseGenericsDefault;
      return pMetaEntity;
    }

    /// <summary>
    /// Returns SaveCore's result; BringToFront runs on every path, including when SaveCore throws.
    /// </summary>
    private bool Save(bool pIsSaveAs, bool pGenerate) {
      try {
        return SaveCore(pIsSaveAs, pGenerate);
      } finally {
        // workaround isse where main window is left behind this one.
        this.BringToFront();

      }
    }

    /// <summary>
    /// Steps run in this order: commit edits, validate, choose a file when needed, align the
    /// language, save, then generate. Any step can return false before the mapping is written.
    /// </summary>
    private bool SaveCore(bool bSaveAs, bool pGenerate) {

      CompletePendingEdits();
      if (!ValidateSave()) return false;

      if (bSaveAs || string.IsNullOrEmpty(Root.FileName)) {
        if (!SaveDialog()) return false;
      }

      Root.UseAppHelper = mGenerateAppHelperMenuItem.Checked;

      // is there a conflict with the wb language?

      var dotNetLang = DTEHelper.GetLanguageUsedInDirectory(Root.FileName);
      // The language check runs only when the file's folder holds a project in a known .NET
      // language. In the message, {0} is the folder, {1} the detected language and {2} the one
      // Root currently uses.
      if (dotNetLang != DotNetLanguage.None) {
        var dir = Path.GetDirectoryName(Root.FileName);
        if (dotNetLang != Root.CurrentDotNetLanguage) {
          var format = "This mapping file is located in a {1} project directory. ";
          format += "Therefore the generated code must also be {1}.\n\n ";
          format += "If you want to generate code in {2}, you will have to ";
          format += "save the mapping file to a different directory. \n\n";
          format += "Press OK to save and generate {1} code instead.\n";
          format += "Press CANCEL to stop so that you can reconsider your options.\n\n";
          format += "The current directory is: [{0}].";
          var msg = string.Format(format, dir, 
            dotNetLang.Name, 
            Root.CurrentDotNetLanguage.Name);
          if (MessageBox.Show(this, msg, "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel) {
            return false;
          }
          // Pressing OK switches Root to the folder's language before saving; Cancel stops before
          // anything is written.
          Root.CurrentDotNetLanguage = dotNetLang;
        }
      }

      if (bSaveAs) {
        // ensure all files will be generated if user decides to generate files
        mGenerateAllFilesToolStripMenuItem.Checked = true;
      }

      // Save As forces the generate-all item on, and its checked state is copied to Root.
      Root.GenerateAllFiles = mGenerateAllFilesToolStripMenuItem.Checked;

      var success = true;

      using (new WaitCursor(this)) {
        DoEventsSafely();
        var directory = Path.GetDirectoryName(Root.FileName);
        SetMessage("Saving mappings to file: " + Root.FileName);
        // Root.Save returns the backup file name, and an empty name means no backup was made.
        var backUpFileName = Root.Save(directory);
        var createdBackup = backUpFileName.Length > 0;
        string statusMessage;
        if (pGenerate) {
          SetMessage("Generating files");
          try {
            OrmHelper.Instance.Generator.Generate(Root, mUIType, OrmSettings.ShouldGenerateAppHelper);
            statusMessage = "Saved mapping file && generated files";
          } catch (Generator.OrmGeneratorException) {
            // Datastatus messages were set in the generate routine, just undo and get out
            statusMessage = "Save canceled";
            // A generator cancellation rolls the mapping file back using that backup and reports
            // the save as cancelled.
            Root.UndoSave(backUpFileName);
            createdBackup = false;
            success = false;
          }
          catch (Exception ex) {
            statusMessage = string.Format("Save failed {0}",
              createdBackup ? " - Backup mapping file was created" : string.Empty);
            // The message prefers Root.Exception when it is set. The mapping file stays written
            // but Modified is not cleared, so the changes still count as unsaved.
            MessageBox.Show(string.Format("Save failed - {0}", Root.Exception == null ? ex.Message : Root.Exception.Message), "Save Failed",
              MessageBoxButtons.OK, MessageBoxIcon.Warning);
            createdBackup = false;
            success = false;
          }
        } else {
          statusMessage = "Mapping file saved";
        }

        // Modified is cleared only after a save, plus generation when requested, that did not
        // fail.
        if (success) {
          Root.Modified = false;
        }

        // The entity bindings and UI are refreshed, and the status message set, whether or not the
        // save succeeded.
        mMetaEntities.ResetBindings();
        UpdateUI();
        SetMessage(statusMessage);
      }
      return success;
    }

    /// <summary>
    /// Checks run in this order: the express limits, a namespace, a key on every data source, then
    /// primary keys. The first failing check stops the save, and the namespace check also focuses
    /// the namespace box.
    /// </summary>
    private bool ValidateSave() {

      if (CheckExpressViolation()) return false;

      #region Require Namespace

      if (string.IsNullOrEmpty(Root.Namespace)) {
        MessageBox.Show(this, "The Namespace must be set before saving.", "Namespace not set",
          MessageBoxButtons.OK, MessageBoxIcon.Warning);
        mNamespaceTextBox.Focus();
        return false;
      }

      #endregion

      #region Require Key

      foreach (var dataSource in Root.MetaDataSources) {
        if (string.IsNullOrEmpty(dataSource.Key)) {
          MessageBox.Show(this, "All data sources must have a key.", "Data Source Key Missing",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
          return false;
        }
      }

      #endregion

      #region Require PrimaryKey

      // Only concrete, modified entities without a primary key are gathered. The user may still
      // continue, since the result follows the Yes/No answer.
      var missingPrimaryKey = new List<MetaEntity>();
      foreach (var mapping in Root.MetaEntities) {
        if (!mapping.IsAbstract && mapping.Modified && !mapping.HasPrimaryKey) {
          missingPrimaryKey.Add(mapping);
        }
      }
      // if no tables are missing a pk then we're good here.
      if (missingPrimaryKey.Count == 0) {
        return true;
      }
      // otherwise warn the user before proceeding
      var confirmResult = 
          ConfirmEntitySelection("A primary key has not been specified for the entites listed below.\nIf you continue you will need to programmatically set a primary key for these entities.", 
                                 "Primary Key Missing ", missingPrimaryKey, false);
      return confirmResult;

      #endregion
    }

    /// <summary>
    /// Returns the language of the project in the file's folder, or the default setting when none
    /// is found.
    /// </summary>
    private DotNetLanguage GetBestFitLanguage(string pFileName) {
      var wbDotNetLang = DTEHelper.GetLanguageUsedInDirectory(pFileName);
      if (wbDotNetLang != DotNetLanguage.None) {
        return wbDotNetLang;
      }
      return OrmSettings.DefaultDotNetLanguage;
    }

    #endregion
  }

}
