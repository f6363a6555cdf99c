/*
 * Handles the menu, toolbar, grid and form events of the entity mapping dialog. Most handlers
 * follow one path: edit the Root mapping model (its data sources, entities and properties), copy
 * the result into the binding lists (mMetaDataSources, mMetaEntities, mMetaProperties), then
 * refresh the grids. Three semaphores stop reentrancy: mInitializationSemaphore is held while a
 * mapping file loads, mEnumSemaphore guards enum description edits, and mDoEventsSemaphore stops
 * the message pump from nesting. mUpdatedTabMap is cleared, or has entries removed, whenever the
 * data behind a tab changes. When the form closes, FormClosedHandler unsubscribes the static model
 * events and empties every list.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FensaFen.Util;
using FensaFen.Rdb;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using FensaFen.UI.WinForms.DotnetControls;
using System.Windows.Forms;
using System.Drawing;

using FensaFen.UI.WinForms;

namespace FensaFen.DevTools.Orm
{
    /// <summary>
    /// Dialog for generating entities from DDL.
    /// </summary>
    public partial class EntityGeneratorDialog : Form {

        #region Handle Events

        /// <summary>
        /// Picks one of two tooltip texts from the generate-after-save check state and gives the
        /// same text to the toolbar button and both save menu items, so all three describe what
        /// saving will do. GenerateAfterSaveHandler calls it each time the check state changes.
        /// </summary>
        public void UpdateSaveTooltips() {
            string tooltip = mGenerateAfterSaveMenuItem.Checked ? "Save mapping file and generate model code" : "Save mapping file but do not generate model code";
            mSaveTsButton.ToolTipText = tooltip;
            mSaveMenuItem.ToolTipText = tooltip;
            mSaveAsMenuItem.ToolTipText = tooltip;
        }


        /// <summary>
        /// Adjust the splitter to the new size.
        /// </summary>
        private void AdjustSplitter() {
            DataGridView dataGridView = mDataSourceGridView;
            // Reads the height of the first row, so the grid must hold at least one row here;
            // RemoveDataSourceHandler refuses to remove the last data source.
            int rowHeight = dataGridView.Rows[0].Height;
            // The base offset is computed once and cached; zero means it has not been set yet.
            if (mInitSplitDistance == 0) {
                mInitSplitDistance = dataGridView.Top + dataGridView.ColumnHeadersHeight + dataGridView.Rows[0].DividerHeight + 5;
            }
            int count = Root.MetaDataSources.Count;
            // The top pane may show between three rows (small) and every row (large). Example:
            // base 40, row height 20, 5 sources gives small = 40 + 20*3 = 100 and large = 40 +
            // 20*5 = 140.
            int smallDistance = mInitSplitDistance + rowHeight * Math.Min(3, count);
            int largeDistance = mInitSplitDistance + rowHeight * count;
            int distance = mSplitContainer.SplitterDistance;
            // With three or fewer sources small equals large, so the splitter always snaps there.
            // Otherwise a distance of 90 is raised to 100, 160 is lowered to 140, and 120 is left
            // alone.
            if (count <= 3 || distance < smallDistance) {
                mSplitContainer.SplitterDistance = smallDistance;
                return;
            }
            if (distance > largeDistance) {
                mSplitContainer.SplitterDistance = largeDistance;
            }
        }

        /// <summary>
        /// Ensures that properties that reside on windows forms controls
        /// kept in sync whenever data source changes.
        /// </summary>
        private void CompletePendingEdits() {

            // hack to work around data grid view not working with bindings
            if (mNamespaceTextBox.Visible) {
                // Moving focus from one control to another makes WinForms commit the value still
                // being edited in the grid cell or text box to the bound object before the data is
                // used.
                mDataSourceGridView.Focus();
                mNamespaceTextBox.Focus();
            } else {
                mClassNameComboBox.Focus();
            }
        }

        /// <summary>
        /// Helper, used to make sure Application.DoEvents() doesn't get called by reentrant code.
        /// </summary>
        private void DoEventsSafely() {
            // If a pump is already in progress, returning at once keeps DoEvents from being nested
            // inside itself.
            if (mDoEventsSemaphore.InUse) {
                return;
            }
            // Disposing the handle releases the semaphore even if an event processed during the
            // pump throws.
            using (mDoEventsSemaphore.Handle) {
                // The form holds mouse capture only while messages are pumped and releases it
                // afterwards.
                Capture = true;
                System.Windows.Forms.Application.DoEvents();
                Capture = false;
            }
        }

        /// <summary>
        /// Returns a list of selected items bound to a DataGridView.
        /// </summary>
        private List<T> GetSelected<T>(DataGridView pDataGridView) {
            List<T> selectedItems = new List<T>();
            // SelectedRows is not ordered by row position, so the rows are copied into a list and
            // sorted by Index. Example: selecting rows 4, 1 and 2 returns the items of rows 1, 2
            // and 4.
            List<DataGridViewRow> selectedRows = CollectionFns.ToList<DataGridViewRow>(pDataGridView.SelectedRows);
            if (selectedRows.Count > 0) {
                selectedRows.Sort(delegate(DataGridViewRow row1, DataGridViewRow row2) {
                        return row1.Index.CompareTo(row2.Index); });
                foreach (DataGridViewRow dataGridViewRow in selectedRows) {
                    // Rows with no bound item, such as the new-row placeholder, are skipped.
                    if (dataGridViewRow.DataBoundItem != null) {
                        selectedItems.Add((T) dataGridViewRow.DataBoundItem);
                    }
                }
            } else if (pDataGridView.CurrentRow != null
                && pDataGridView.CurrentRow.DataBoundItem != null) {
                selectedItems.Add((T) pDataGridView.CurrentRow.DataBoundItem);
            }
            return selectedItems;
        }

        /// <summary>
        /// Sets the status text, then pumps messages so the label repaints while a long operation
        /// is still running. ProcessingMessageHandler sends progress messages here.
        /// </summary>
        private void SetMessage(string pMessage) {
            mMessageStatusLabel.Text = pMessage;
            DoEventsSafely();
        }

        /// <summary>
        /// Appends the entities that each web-method entity depends on, so a delete also removes
        /// them. Entities of other source types add nothing.
        /// </summary>
        private bool AddDependentEntities(List<MetaEntity> pEntities) {
            int count = pEntities.Count;
            // Use isolate because the list may grow
            foreach (MetaEntity entity in new IterIsolate(pEntities)) {
                if (entity.SourceType == EntitySourceType.WebMethod) {
                    pEntities.AddRange(entity.MetaWebMethod.GetDependentEntities(true));
                }
            }
            // True when anything was appended. DeleteClassHandler passes this to the confirmation
            // prompt as the cascade flag.
            return count != pEntities.Count;
        }
        #endregion

        #region Events

        #region Form Event Handlers

        /// <summary>
        /// Runs on every activation, but only the first one loads the mapping file.
        /// </summary>
        private void ActivatedHandler(object pSender, EventArgs pArgs) {
            BringToFront();
            // Registers this form as the global main form, which ThreadExceptionHandler uses as
            // the owner of its error box.
            if (GlobalUI.MainForm == null) {
                GlobalUI.MainForm = this;
            }
            if (mInitialized) {
                return;
            }
            using (mInitializationSemaphore.Handle) {
                // The flag is set before loading, so an activation raised during the load returns
                // early. Holding the initialization semaphore makes ClassNameChangedHandler ignore
                // name changes made while entities are built.
                mInitialized = true;
                InitializeEntities(OrmHelper.Instance.GetOrmFileName());
            }
        }
       
        private void AddAbstractClassHandler(object pSender, EventArgs pArgs) {
            string className=null;
            // Cancel leaves the model unchanged. An empty name falls back to "Class".
            using (ClassNameDialog classNameDialog = new ClassNameDialog()) {
                classNameDialog.Text = "Adding abstract class";
                classNameDialog.ClassName = "Class";
                if (classNameDialog.ShowDialog() == DialogResult.Cancel) {
                    return;
                }
                className = classNameDialog.ClassName;
                if (string.IsNullOrEmpty(className)) {
                    className = "Class";
                }
            }
            MetaEntity metaEntity=  new MetaEntity(0);
            metaEntity.IsAbstract = true;
            List<MetaProperty> selectedMetaProperties = null;
            // Properties are taken from whichever properties grid is visible. If neither grid is
            // visible, the new class starts with no properties.
            if(mPropertiesGridView.Visible){
                selectedMetaProperties= GetSelected<MetaProperty>(mPropertiesGridView);
            } else if (mAbstractPropertiesGridView.Visible) {
                selectedMetaProperties = GetSelected<MetaProperty>(mAbstractPropertiesGridView) ;
            }
            if ((selectedMetaProperties != null )&& (selectedMetaProperties.Count > 0)) {
                foreach (MetaProperty metaProperty in selectedMetaProperties) {
                    // Each property is cloned, so the new abstract class does not share property
                    // objects with the entity they came from. The clone's PropertyId is set to -1.
                    MetaProperty clonedProperty = (MetaProperty) metaProperty.Clone();
                    clonedProperty.PropertyId = -1;
                    metaEntity.MetaProperties.Add(clonedProperty);
                }
            }

            // The class is added first and named afterwards. The lists are then refreshed and the
            // new entity is shown in the detail view.
            AddEntity(metaEntity);
            metaEntity.ClassName = className;
            RefreshEntities();
            InitializeEntity(metaEntity);
            CheckExpressViolation();
        }

        private void AddClassHandler(object pSender, EventArgs pArgs) {
            // Commits pending grid edits before the current data source is checked.
            CompletePendingEdits();
            // A non-empty Status or a failed connection check stops the add with a warning, so no
            // dialog opens against a source that cannot be read.
            if (!string.IsNullOrEmpty(CurrentMetaDataSource.Status)) {
                MessageBox.Show(this, CurrentMetaDataSource.Status, "",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!CurrentMetaDataSource.CheckConnection()) {
                MessageBox.Show(this, "Invalid data source connection information.", "",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            switch (CurrentMetaDataSource.SourceType) {
                case DataSourceType.Database:
                    OpenAddTableDialog();
                    break;
                case DataSourceType.WebService:
                    OpenAddWebMethodDialog();
                    break;
                // Source types other than database and web service return without the
                // CheckExpressViolation step.
                default:
                    return;
            }
            CheckExpressViolation();
        }

        private void AddDataSourceHandler(object pSender, EventArgs pArgs) {
            // The new source goes into Root first. The binding list is then replaced as a whole
            // from Root so both stay in the same order.
            MetaDataSource metaDataSource = new MetaDataSource();
            Root.MetaDataSources.Add(metaDataSource);
            metaDataSource.Key = "Key";
            mMetaDataSources.ReplaceRange(Root.MetaDataSources);
            // The splitter is resized for the extra row, then the last position (Count - 1, e.g. 2
            // with three sources) makes the new source current.
            AdjustSplitter();
            mMetaDataSourceBindingSource.Position = mMetaDataSourceBindingSource.Count -1;
            
        }


        private void ClassesDoubleClickHandler(object pSender, EventArgs pArgs) {
            mMainTabControl.SelectedTab = mClassDetailTabPage;
        }

        private void ClassesGridViewRowErrorTextNeededHandler(object sender, DataGridViewRowErrorTextNeededEventArgs pArgs) {
            //Scrolling in the grid will throw these events if they are not causing any error context
            if (pArgs.RowIndex < 0) {
                return;
            }
            if (pArgs.RowIndex >= mClassesGridView.Rows.Count) {
                return;
            }
            DataGridViewRow dataGridViewRow = mClassesGridView.Rows[pArgs.RowIndex];
            // Error text already supplied through the event is left as it is. Otherwise the
            // entity's ErrorMessage is stored on the row itself.
            if (!string.IsNullOrEmpty(pArgs.ErrorText)) {
                return;
            }
            MetaEntity metaEntity = dataGridViewRow.DataBoundItem as MetaEntity;
            if (metaEntity == null) {
                return;
            }
            if (metaEntity.ErrorMessage == pArgs.ErrorText) {
                return;
            }
            dataGridViewRow.ErrorText = metaEntity.ErrorMessage;
        }
        
        private void ClassNameChangedHandler(object pSender, PropertyValueChangedEventArgs pArgs) {
            // Renames made while a mapping file loads are not treated as user edits.
            if (mInitializationSemaphore.InUse) {
                return;
            }
            MetaEntity metaEntity = pSender as MetaEntity;
            if (metaEntity == null) {
                return;
            }
            // Naming a class that had no name before is not a rename, so the plural is kept and no
            // warning appears.
            if (string.IsNullOrEmpty(pArgs.OldValue as string)) {
                return;
            }
            // recalculate pluralClassName
            metaEntity.PluralClassName = metaEntity.CalculatedPluralClassName;
            RefreshClassCombo();
            mClassesGridView.Refresh();
            // The warning about generated code is shown only once the mapping has a file name. An
            // unsaved mapping has no code generated from it yet.
            if (string.IsNullOrEmpty(Root.FileName)) {
                return;
            }
            MessageBox.Show(this,
                "The Object Mapper will reflect this name change\nin code it generates but it will not touch your\nbusiness object classes or other application classes.\n\nYou may need to modify your code to reference the\n" +
                metaEntity.ClassName + " class.",
                "Warning",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void ClassNameComboBoxValueChangedHandler(object sender, EventArgs e) {
            // Moves the entity binding to the entity picked in the combo. IndexOf gives -1 when
            // the entity is not in the bound list.
            EntityBindingSource.Position = mMetaEntities.IndexOf((MetaEntity) mClassNameComboBox.SelectedValue);
        }

        private void ClassNameToDbNameHandler(object pSender, EventArgs pArgs) {
        }

        private void ClassNameToPascalCaseHandler(object pSender, EventArgs pArgs) {
        }

        private void ContextMenuOpeningHandler(object pSender, CancelEventArgs pArgs) {
            // The menu is rebuilt each time it opens. Paste and delete are offered only while the
            // abstract properties grid is visible.
            mContextMenuStrip.Items.Clear();
            mContextMenuStrip.Items.Add("Copy Selected Properties", null, new EventHandler(CopyPropertiesHandler));
            if (mAbstractPropertiesGridView.Visible) {
                mContextMenuStrip.Items.Add("Paste Selected Properties", null, new EventHandler(PastePropertiesHandler));
                mContextMenuStrip.Items.Add("Delete Selected Properties", null, new EventHandler(CutPropertiesHandler));
            }
            mContextMenuStrip.Show(Cursor.Position);
        }

        /// <summary>
        /// Stores references to the selected properties, not clones. Cloning happens at paste time.
        /// If neither grid is visible, the earlier copy is kept.
        /// </summary>
        private void CopyPropertiesHandler(object pSender, EventArgs pArgs) {
            if (mPropertiesGridView.Visible) {
                mCopiedMetaProperties = GetSelected<MetaProperty>(mPropertiesGridView);
                return;
            }
            if (mAbstractPropertiesGridView.Visible) {
                mCopiedMetaProperties = GetSelected<MetaProperty>(mAbstractPropertiesGridView);
                return;
            }
        }

        private void DatabaseOptionsClickHandler(object pSender, EventArgs pArgs) {
            // The view is rebuilt from the data source only when the options dialog reports a
            // change.
            if (DbOptionsDialog.InitializeAndShow(this, Root)) {
                UpdateFromDs();
            }
        }
        
        private void DataSourceChangedHandler(object pSender, EventArgs pArgs) {
            // Keeps the schema discovery menu item in step with the newly current data source.
            mUsePreferredSchemaDiscoveryMenuItem.Checked = CurrentMetaDataSource.UsePreferredSchemaDiscovery;
            mUsePreferredSchemaDiscoveryMenuItem.Enabled = CurrentMetaDataSource.HasPreferredSchemaProvider;
            // With show-all checked, the class list does not depend on which source is current, so
            // nothing is reloaded.
            if (mShowAllClassesCheckBox.Checked) {
                return;
            }
            mUpdatedTabMap.Clear();
            RefreshEntities();

        }

        private void DataSourceGridCellClickHandler(object pSender, DataGridViewCellEventArgs pArgs) {
            if (pArgs.ColumnIndex < 0) {
                return;
            }
            // Only the "..." button column opens the connection dialog that matches the source
            // type.
            if (mDataSourceGridView.Columns[pArgs.ColumnIndex].Name == "...") {
                switch (CurrentMetaDataSource.SourceType) {
                    case DataSourceType.Database:
                        ShowDataBaseConnectionDialog(CurrentMetaDataSource);
                        break;
                    case DataSourceType.WebService:
                        ShowWebServiceConnectionDialog(CurrentMetaDataSource);
                        break;
                    default:
                        break;
                }
                // After the dialog, the row shows the source's new Status as its error icon, and
                // the class list is reloaded for the possibly changed connection.
                mDataSourceGridView.CurrentRow.ErrorText = CurrentMetaDataSource.Status;
                RefreshEntities();
                mDataSourceGridView.Refresh();
            }
        }

        private void DataSourceGridViewRowErrorTextNeededHandler(object sender, DataGridViewRowErrorTextNeededEventArgs pArgs) {
            //Scrolling in the grid will throw these events if they are not causing any error context
            if (pArgs.RowIndex < 0) {
                return;
            }
            if (pArgs.RowIndex >= mDataSourceGridView.Rows.Count) {
                return;
            }
            DataGridViewRow dataGridViewRow = mDataSourceGridView.Rows[pArgs.RowIndex];
            MetaDataSource metaDataSource = dataGridViewRow.DataBoundItem as MetaDataSource;
            if (metaDataSource == null) {
                return;
            }
            dataGridViewRow.ErrorText = metaDataSource.Status;
        }

        private void DataSourceTypeChangingHandler(object sender, PropertyValueChangingEventArgs e) {
            // Only a change to WebService is checked. Without the required authorization the
            // change is cancelled, so the source keeps its old type.
            if ((DataSourceType)e.NewValue != DataSourceType.WebService) {
                return;
            }
            if (IsAuthorizedForWebServices) {
                return;
            }
            MessageBox.Show(this, "Web Service data sources are only supported in DevForce Enterprise.", "Feature Not Available",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            e.Cancel = true;
        }

        private void DeleteClassHandler(object pSender, EventArgs pArgs) {
            // Nothing happens when no class is selected.
            List<MetaEntity> metaEntities = GetSelected<MetaEntity>(mClassesGridView);
            if (metaEntities.Count == 0) {
                return;
            }
            // Dependent entities are added before the prompt, so the user confirms the full set
            // that will be removed.
            bool wasCascaded = AddDependentEntities(metaEntities);
            if (!ConfirmEntitySelection("Delete the following entities: ", "Delete entities", metaEntities, wasCascaded)) {
                return;
            }
            foreach (MetaEntity metaEntity in metaEntities) {
                Root.RemoveMetaEntity(metaEntity);
            }
            // The position is captured after removal but before the refresh, so InitializeEntity
            // shows the entity that now sits at or near the old position.
            int currentPosition = EntityBindingSource.Position;
            RefreshEntities();
            InitializeEntity(currentPosition);
            SetMessage("Deleted");
        }

        private void CutPropertiesHandler(object pSender, EventArgs pArgs) {
            // The properties are copied first, so deleted properties can still be pasted. Each is
            // then marked as not included and dropped from the bound list.
            CopyPropertiesHandler(pSender, pArgs);
            List<MetaProperty> metaPropertyList = GetSelected<MetaProperty>(mAbstractPropertiesGridView);
            foreach (MetaProperty metaProperty in metaPropertyList) {
                metaProperty.IsIncluded = false;
                if (!metaProperty.IsIncluded) {
                    mMetaProperties.Remove(metaProperty);
                }
            }
        }
        
        private void DefaultRowClassButtonClickHandler(object pSender, EventArgs pArgs) {
            // Both default-class buttons do nothing when no entity is current.
            MetaEntity metaEntity = CurrentEntity;
            if (metaEntity == null) {
                return;
            }
            metaEntity.SetDefaultBaseRowClassName();
        }

        private void DefaultTableClassButtonClickHandler(object pSender, EventArgs pArgs) {
            MetaEntity metaEntity = CurrentEntity;
            if (metaEntity == null) {
                return;
            }
            metaEntity.SetDefaultBaseTableClassName();
        }
        
        private void EditRelationsHandler(object pSender, EventArgs pArgs) {
            ShowRelationsDialog(null);
        }
        private void EnableWebPublishingHandler(object sender, EventArgs e) {
            // The value is compared before and after the options dialog, so the UI or model
            // changes only when publishing was actually switched. Turning it off stops publishing
            // in Root and redisplays the current entity.
            bool oldEnableWebPublishing = Root.EnableWebPublishing;
            ShowWebPublishingOptionsDialog();
            if (Root.EnableWebPublishing == oldEnableWebPublishing) {
                return;
            }
            if (Root.EnableWebPublishing) {
                UpdateUI();
            } else {
                Root.StopWebPublishing();
                InitializeEntity(CurrentEntity);
            }
        }

        private void EnumDescriptionChangedHandler(object pSender, EventArgs pArgs) {
            // The combo also fires on programmatic changes. The semaphore and the focus check
            // limit this to direct user edits, and ShowTabMetaEnums cannot re-enter it.
            if (mEnumSemaphore.InUse) {
                return;
            }
            if (!mEnumDescriptionColumnComboBox.Focused) {
                return;
            }
            MetaEntity metaEntity = CurrentEntity;
            if (metaEntity == null) {
                return;
            }
            MetaProperty selectedMetaProperty = (MetaProperty) mEnumDescriptionColumnComboBox.SelectedItem;
            // Choosing the column that is already set changes nothing.
            if (selectedMetaProperty.RdbColumnName == metaEntity.MetaTable.EnumDescriptionColumnName) {
                return;
            }
            using (mEnumSemaphore.Handle) {
                try {
                    metaEntity.MetaTable.EnumDescriptionColumnName = selectedMetaProperty.RdbColumnName;
                    ShowTabMetaEnums(true);
                } catch (Exception exception) {
                    MessageBox.Show(this, exception.Message, "Warning",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
      
        private void ExitHandler(object pSender, EventArgs pArgs) {
            Close();
        }

        private void FileNameChangedHandler(object pSender, EventArgs pArgs) {
            // FormClosedHandler sets Root to null, so a late rename notification must not touch
            // it.
            if (Root == null) {
                return;
            }
            // An unsaved mapping shows "Untitled" in the title.
            Text = "FensaFen DevForce Object Mapping Tool - " +
                   (string.IsNullOrEmpty(Root.FileName) ? "Untitled" : Root.FileName);
        }

        private void FormClosedHandler(object pSender, EventArgs pArgs) {
            // The model events are static and hold references to this form. Unsubscribing stops
            // them from calling into a closed form and lets it be collected.
            MetaDataSource.SourceTypeChanging -= DataSourceTypeChangingHandler;
            MetaEntity.ClassNameChanged -= ClassNameChangedHandler;
            MetaEntity.PropertyNamesChanged -= PropertyNamesChangedHandler;
            MetaEntity.SubclassesChanged -= MetaEntitiesChangedHandler;
            MetaEntity.EntityMessageSet -= MessageSetHandler;
            MetaEntity.EntityRelationsChanged -= PositionChangedHandler;
            OrmRoot.FileNameChanged -= FileNameChangedHandler;
            MetaProperty.InheritedValueChanging -= InheritedPropertyValueChangingHandler;
            MetaProperty.PropertyMessageSet -= MessageSetHandler;
            mMetaDataSourceBindingSource.CurrentChanged -= DataSourceChangedHandler;
            // The binding lists are emptied first, then the Root collections, and Root is released
            // last.
            mMetaDataSources.Clear();
            mMetaEntities.Clear();
            mMetaEnums.Clear();
            mMetaParameters.Clear();
            mMetaProperties.Clear();
            mMetaRelationProperties.Clear();
            Root.MetaDataSources.Clear();
            Root.MetaEntities.Clear();
            Root.MetaRelations.Clear();
            Root = null;
            GlobalUI.MainForm = null;
        }

        /// <summary>
        /// AllowExit may cancel the close. IsDone is set either way.
        /// </summary>
        private void FormClosingHandler(object pSender, CancelEventArgs pArgs) {
            if (!AllowExit()) {
                pArgs.Cancel = true;
            }
            IsDone = true;
        }

        private void GenerateAfterSaveHandler(object pSender, EventArgs pArgs) {
            UpdateSaveTooltips();
        }

        private void GenerateAppHelperHandler(object pSender, EventArgs pArgs) {
            // Writes the menu item's check state straight into the shared settings.
            OrmSettings.ShouldGenerateAppHelper = mGenerateAppHelperMenuItem.Checked;
        }
        
        private void HelpAboutHandler(object pSender, EventArgs pArgs) {

            // The version comes from the executing assembly's name.
            Assembly assembly = Assembly.GetExecutingAssembly();
            MessageBox.Show(
                string.Format("FensaFen DevForce Object Mapping Tool - Version: {0}",
                    assembly.GetName().Version), "About");
        }

        /// <summary>
        /// Asks before an inherited value change spreads to subclasses. Answering No cancels the
        /// change.
        /// </summary>
        private void InheritedPropertyValueChangingHandler(object pSender, PropertyValueChangingEventArgs pArgs) {
            const string descrip = "This operation will also modify all subclasses of this entity type.";
            DialogResult dialogResult = MessageBox.Show(this, descrip + "\n\nDo you want to continue?", "Confirm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dialogResult == DialogResult.No) {
                pArgs.Cancel = true;
            }
        }

        private void IsEnumCheckChangedHandler(object pSender, EventArgs pArgs) {
            MetaEntity metaEntity = CurrentEntity;
            if (metaEntity == null) {
                return;
            }
            try {
                // If the model rejects the enum flag, the checkbox is set back from the entity, so
                // the UI matches the model again.
                metaEntity.IsEnumEntity = mIsEnumCheckBox.Checked;
                ShowTabMetaEnums(true);
            } catch (Exception exception) {
                MessageBox.Show(this, exception.Message, "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                mIsEnumCheckBox.Checked = metaEntity.IsEnumEntity;
            }
        }

        private void MessageSetHandler(object pSender, MessageEventArgs pArgs) {
            string msg = pArgs.Message;
            // Null or empty messages are ignored, so clearing a message raises no dialog.
            if ((msg != null) && (msg.Length > 0)) {
                MessageBox.Show(this, msg, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void MetaEntitiesChangedHandler(object sender, EventArgs e) {
            // The classes grid is repainted only while its tab is showing.
            if (mMainTabControl.SelectedTab == mClassesTabPage) {
                mClassesGridView.Refresh();
            }
        }

        private void NewFileHandler(object pSender, EventArgs pArgs) {
            CompletePendingEdits();
            // AllowExit gives the user a chance to keep unsaved work. Proceeding clears the file
            // name and loads an empty mapping.
            if (!AllowExit()) {
                return;
            }
            Root.FileName = string.Empty;
            InitializeEntities("");
        }

        private void OpenFileHandler(object pSender, EventArgs pArgs) {
            CompletePendingEdits();
            // Same unsaved-work check as New. The dialog opens at the current file, and only OK
            // loads the chosen file.
            if (!AllowExit()) {
                return;
            }
            mOpenFileDialog.Filter = "Mapping files (*.orm)|*.orm|All files (*.*)|*.*";
            mOpenFileDialog.FileName = Root.FileName;
            if (mOpenFileDialog.ShowDialog(this) != DialogResult.OK) {
                return;
            }
            Root.FileName = mOpenFileDialog.FileName;
            InitializeEntities(Root.FileName);
        }

        private void PastePropertiesHandler(object pSender, EventArgs pArgs) {
            if (!mAbstractPropertiesGridView.Visible) {
                return;
            }
            // Pasting needs the abstract grid visible, a non-empty copy and a current entity.
            if (mCopiedMetaProperties == null || mCopiedMetaProperties.Count == 0) {
                return;
            }
            MetaEntity metaEntity = CurrentEntity;
            if (metaEntity == null) {
                return;
            }
            // This local shadows the field of the same name. Here it is the entity's own list, and
            // this.mMetaProperties below is the binding list.
            MetaPropertyList mMetaProperties = metaEntity.MetaProperties;
            foreach (MetaProperty mMetaProperty in mCopiedMetaProperties) {
                // A new clone is made on every paste, so the same copy can be pasted repeatedly as
                // separate properties.
                MetaProperty clonedProperty = (MetaProperty) mMetaProperty.Clone();
                clonedProperty.InitializePastedProperty();
                mMetaProperties.Add(clonedProperty);
            }
            this.mMetaProperties.ReplaceRange(mMetaProperties);
            mAbstractPropertiesGridView.Refresh();
        }

        private void PositionChangedHandler(object sender, EventArgs pArgs) {
            InitializeEntity((MetaEntity) null);
        }

        private void ProcessingMessageHandler(object sender, MessageEventArgs pArgs) {
            SetMessage(pArgs.Message);
        }

        private void PropertiesCellContentClickHandler(object sender, DataGridViewCellEventArgs e) {
            // The header row (-1) is ignored. Only a click on the primary-key column of a
            // web-method entity changes the key.
            if (e.RowIndex == -1) {
                return;
            }
            if (CurrentEntity.SourceType != EntitySourceType.WebMethod) {
                return;
            }
            if (e.ColumnIndex != mPropertyBinder.Descriptors.Get("IsPrimaryKeyColumn").Column.Index) {
                return;
            }
            MetaProperty metaProperty = mPropertyBinder.CurrencyManager.Current as MetaProperty;
            int initialCount = CurrentEntity.MetaProperties.Count;
            // Passes the opposite of the property's current key flag, then recomputes all relation
            // properties and marks the relation tab as stale.
            CurrentEntity.DoKeyFixup(metaProperty, !metaProperty.IsPrimaryKeyColumn);
            Root.UpdateAllRelationProperties();
            mUpdatedTabMap.Remove(mRelationPropertiesTabPage);
            // When the key change added or removed no properties, the grid needs no rebinding.
            if (initialCount == CurrentEntity.MetaProperties.Count) {
                return;
            }
            mMetaProperties.ReplaceRange(CurrentEntity.MetaProperties);
            // After rebinding, the clicked property is found again by hash code and its row is
            // reselected.
            int hashCode = metaProperty.GetHashCode();
            foreach (DataGridViewRow dataGridViewRow in mPropertiesGridView.Rows) {
                if (dataGridViewRow.DataBoundItem.GetHashCode() == hashCode){
                    dataGridViewRow.Selected = true;
                    return;
                }
            }
        }

        private void PropertiesCellFormattingHandler(object pSender, DataGridViewCellFormattingEventArgs pArgs) {
            // Highlights in yellow any cell whose edited value differs from the value read from
            // the source. Example: DataTypeName "Int64" against SourceDataTypeName "Int32".
            if (pArgs.RowIndex >= mPropertiesGridView.Rows.Count) {
                return;
            }
            if ((pArgs.ColumnIndex < 0) || (pArgs.ColumnIndex >= mAbstractPropertiesGridView.ColumnCount)) {
                return;
            }
            string name = mPropertiesGridView.Columns[pArgs.ColumnIndex].Name;
            if (name.Equals("DataTypeName")) {
                MetaProperty metaProperty = mPropertiesGridView.Rows[pArgs.RowIndex].DataBoundItem as MetaProperty;
                if (!metaProperty.DataTypeName.Equals(metaProperty.SourceDataTypeName)) {
                    pArgs.CellStyle.BackColor = Color.Yellow;
                }
            } else if (name.Equals("AllowNull")) {
                MetaProperty metaProperty =
                    mPropertiesGridView.Rows[pArgs.RowIndex].DataBoundItem as MetaProperty;
                if (!metaProperty.AllowNull.Equals(metaProperty.SourceAllowNull)) {
                    pArgs.CellStyle.BackColor = Color.Yellow;
                }
            } else if (name.Equals("IsPrimaryKeyColumn")) {
                MetaProperty metaProperty =
                    mPropertiesGridView.Rows[pArgs.RowIndex].DataBoundItem as MetaProperty;
                // The key cell is highlighted when the explicit key flag and the effective key
                // flag disagree.
                if (metaProperty.IsExplicitPrimaryKeyColumn != metaProperty.IsPrimaryKeyColumn) {
                    pArgs.CellStyle.BackColor = Color.Yellow;
                }
            }
        }

        private void PropertyNamesChangedHandler(object pSender, EventArgs pArgs) {
            // A notification can arrive before the binding list exists.
            if (mMetaProperties == null) {
                return;
            }
            mMetaProperties.ResetBindings();
        }

        private void PropertyNameToDbNameHandler(object pSender, EventArgs pArgs) {
            // The three property rename and sync commands act only on selected rows, skip rows
            // with no bound property, and rebind once at the end.
            DataGridViewSelectedRowCollection selectedRows = mPropertiesGridView.SelectedRows;
            if (selectedRows.Count == 0) {
                return;
            }
            foreach (DataGridViewRow selectedRow in selectedRows) {
                MetaProperty metaProperty = selectedRow.DataBoundItem as MetaProperty;
                if (metaProperty != null) {
                    metaProperty.Name = metaProperty.RdbColumnName;
                }
            }
            mMetaProperties.ResetBindings();
        }

        private void PropertyNameToPascalCaseHandler(object pSender, EventArgs pArgs) {
            DataGridViewSelectedRowCollection selectedRows = mPropertiesGridView.SelectedRows;
            if (selectedRows.Count == 0) {
                return;
            }
            foreach (DataGridViewRow selectedRow in selectedRows) {
                MetaProperty metaProperty = selectedRow.DataBoundItem as MetaProperty;
                if (metaProperty != null) {
                    metaProperty.ForcePropertyRename();
                }
            }
            mMetaProperties.ResetBindings();
        }

        private void PropertyDatatypeSynchronizationHandler(object pSender, EventArgs pArgs) {
            DataGridViewSelectedRowCollection selectedRows = mPropertiesGridView.SelectedRows;
            if (selectedRows.Count == 0) {
                return;
            }
            foreach (DataGridViewRow selectedRow in selectedRows) {
                MetaProperty metaProperty = selectedRow.DataBoundItem as MetaProperty;
                // Inherited properties are skipped. Only the property's own type and nullability
                // are reset to the source values.
                if (metaProperty != null && !metaProperty.IsInherited) {
                    metaProperty.DataTypeName = metaProperty.SourceDataTypeName;
                    metaProperty.AllowNull = metaProperty.SourceAllowNull;
                }
            }
            mMetaProperties.ResetBindings();
        }

        private void RelationsDoubleClickHandler(object sender, EventArgs e) {
            MetaRelation selectedMetaRelation = null;
            // An empty relations grid opens the dialog with no relation preselected.
            if (mRelationPropertiesGridView.RowCount > 0) {
                selectedMetaRelation =
                    ((MetaRelationProperty) mRelationPropertiesGridView.CurrentRow.DataBoundItem).MetaRelation;
            }
            ShowRelationsDialog(selectedMetaRelation);
        }
        private void RemoveDataSourceHandler(object pSender, EventArgs pArgs) {
            // A source that still has concrete classes cannot be removed, and at least one source
            // must always remain.
            if (CurrentMetaDataSource.HasConcreteEntities) {
              MessageBox.Show(this, "You cannot remove a data source that still has classes attached.", "Data Source Remove Error");
              return;
            }
            if (Root.MetaDataSources.Count == 1) {
              MessageBox.Show(this, "You must have at least one data source defined.", "Data Source Remove Error");
              return;
            }
            // The source is removed from both Root and the binding list, then the splitter, entity
            // view and UI are updated.
            Root.MetaDataSources.Remove(CurrentMetaDataSource);
            mMetaDataSources.Remove(CurrentMetaDataSource);
            AdjustSplitter();
            InitializeEntity((MetaEntity)null);
            UpdateUI();
        }

        private void RefreshDatabaseConnectionHandler(object pSender, EventArgs pArgs) {
            // Without a schema helper there is no connection to refresh.
            if (CurrentMetaDataSource.SchemaHelper == null) {
                return;
            }
            CurrentMetaDataSource.SchemaHelper.RefreshConnection();
            UpdateUI();    
        }

        private void SaveAsHandler(object pSender, EventArgs pArgs) {
            // Save and Save As differ only in the first flag. Both generate code when
            // generate-after-save is checked.
            Save(true, mGenerateAfterSaveMenuItem.Checked);
        }

        private void SaveHandler(object pSender, EventArgs pArgs) {
            Save(false, mGenerateAfterSaveMenuItem.Checked);
        }

        private void ShowAllClassesCheckBoxChangedHandler(object pSender, EventArgs pArgs) {
            RefreshEntities();
        }

        private void ShowSystemObjectsHandler(object pSender, EventArgs pArgs) {
            // Toggles the menu check and mirrors it into the field used for later schema reads.
            mShowSystemObjectsMenuItem.Checked = !mShowSystemObjectsMenuItem.Checked;
            mShowSystemObjects = mShowSystemObjectsMenuItem.Checked;
        }
        
        #endregion

        #region Control Event Handlers
        private void ClassDetailTabSelectedIndexChangedHandler(object pSender, EventArgs pArgs) {
            // Commits pending edits before the newly selected detail tab is filled in.
            CompletePendingEdits();
            UpdateUI();
        }
        

        private void MainTabSelectedIndexChanged(object pSender, EventArgs pArgs) {
            // Ensures a detail tab is selected, marks every tab stale, then reuses the detail-tab
            // handler to update the UI.
            if (mClassTabControl.SelectedIndex == -1) {
                mClassTabControl.SelectedIndex = 0;
            }
            mUpdatedTabMap.Clear();
            ClassDetailTabSelectedIndexChangedHandler(null, EventArgs.Empty);
        }
        #endregion

        #region Global Event Handlers

        /// <summary>
        /// Static, so it can be attached as the application-wide thread exception handler. It shows
        /// the message and stack trace, owned by the registered main form.
        /// </summary>
        public static void ThreadExceptionHandler(object pSender, ThreadExceptionEventArgs pArgs) {
            string msg = "Error:\n\n";
            Exception exception = pArgs.Exception;
            msg += exception.Message +
                "\n\nStack Trace:\n" + exception.StackTrace;
            MessageBox.Show(GlobalUI.MainForm, msg,"Application Error", 
                MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Error);
        }
        #endregion
        #endregion
    }
}
