/*
 * Lets the user pick web service methods for a data source from a grid and returns the chosen ones
 * with their response list and proxy name filled in. The constructor builds the grid and binds it
 * to a selection list. InitializeData must be called before the dialog is shown, because it stores
 * the data source and entities that Refetch, UpdateUI and Selected read. Fetched methods are
 * cached in static fields shared by every instance, and UpdateUI reloads the selection list from
 * that cache and marks the methods already used by entities.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms.DotnetControls;

namespace FensaFen.DevTools.Orm {
  public partial class AddWebMethodDialog : Form {

    #region static fields

    /// <summary>
    /// Connection string the static method cache below was last filled for; InitializeData compares
    /// against it to decide whether to fetch again.
    /// </summary>
    private static string msLastUrl = String.Empty;
    private static BindableList<MetaWebMethod> msMetaWebMethods = new BindableList<MetaWebMethod>();

    #endregion

    #region ctor

    public AddWebMethodDialog() {
      InitializeComponent();
      InitializeGridView(mOperationGridView);
      InitializeBinding();
      InitializeEvents();
    }

    #endregion

    #region public

    public void InitializeData(MetaDataSource pMetaDataSource, BindableList<MetaEntity> pMetaEntities) {
      mMetaDataSource = pMetaDataSource;
      mMetaEntities = pMetaEntities;

      // The methods are fetched again when the connection string differs or the cache is empty.
      // For example, opening the dialog twice for the same connection string fetches once, and the
      // second opening only rebuilds the grid from the cached list.
      if (pMetaDataSource.ConnectionString != msLastUrl || msMetaWebMethods.Count == 0) {

        // new or never fetched WebMethods, extract them
        Refetch();
        msLastUrl = pMetaDataSource.ConnectionString;
      }
      else {
        // previously fetched WebMethods, just refresh the UI
        UpdateUI(mMetaEntities);
      }
    }

    public IList Selected {
      get {
        // The chosen methods are completed on every read of this property. The schema provider
        // must be a WsSchemaProvider or the cast throws, and mMetaDataSource is set only by
        // InitializeData.
        ArrayList methods = mWebMethods.Selected;

        // Fill in response lists and proxy names of selected methods before returning.
        WsSchemaProvider provider = (WsSchemaProvider) mMetaDataSource.SchemaHelper.SchemaProvider;
        foreach (MetaWebMethod metaWebMethod in methods) {
          metaWebMethod.ResponseList = provider.GetMethodResponseList(metaWebMethod);
          metaWebMethod.ProxyName = provider.GetProxyName(metaWebMethod.WebMethodName);
        }

        return methods;
      }
    }

    #endregion

    #region private

    #region initialization

    private void InitializeGridView(DataGridView pGridView) {
      pGridView.ScrollBars = ScrollBars.Vertical;
      pGridView.RowHeadersVisible = false;

      pGridView.AllowUserToAddRows = false;
      pGridView.AllowUserToDeleteRows = false;
      pGridView.AllowUserToOrderColumns = true;
      pGridView.AllowUserToResizeRows = false;

      pGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
    }

    private void InitializeBinding() {
      mWebMethods = new AddTableDialog.SelectionList();
      Bind(mOperationGridView, mWebMethods);
    }

    private void InitializeEvents() {
    }

    private DataGridViewBindingManager Bind(DataGridView pGridView, AddTableDialog.SelectionList pSelectionList) {
      Type selectableType = typeof(AddTableDialog.SelectableItem);

      DataGridViewBindingManager manager = new DataGridViewBindingManager(pGridView, pSelectionList);
      // Only the Select column uses an editable converter; In Use, Name and Service are shown
      // through disabled converters.
      DataGridFns.InitializeFixedWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Select", selectableType, "Selected", DataConverter.RequiredBoolean)).Column);
      DataGridFns.InitializeFixedWidthColumn(manager.Descriptors.Add(new ViewDescriptor("In Use", selectableType, "PreviouslySelected", DataConverter.DisabledBoolean)).Column);
      DataGridFns.InitializeAdjustableWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Name", selectableType, "Name", DataConverter.DisabledString)).Column, 175, 100);
      DataGridFns.InitializeAdjustableWidthColumn(manager.Descriptors.Add(new ViewDescriptor("Service", selectableType, "Owner", DataConverter.DisabledString)).Column, 100, 50);
      return manager;
    }

    #endregion

    private void Refetch() {
      msMetaWebMethods.Clear();

      // The cached list is replaced with the provider's result, so later openings with the same
      // connection string reuse it.
      msMetaWebMethods = ((WsSchemaProvider)mMetaDataSource.SchemaHelper.SchemaProvider).GetBaseMetaWebMethods();

      UpdateUI(mMetaEntities);
    }

    private void UpdateUI(IList pMetaEntities) {
      mWebMethods.SetItems(msMetaWebMethods);

      foreach (MetaEntity currentMetaEntity in pMetaEntities) {
        if (currentMetaEntity.SourceType != EntitySourceType.WebMethod)
          continue;

        // Names are matched as Owner plus WebMethodName. For example, owner Orders and method
        // GetOrder give Orders.GetOrder. Entities of any other source type are skipped.
        string webMethodName = currentMetaEntity.Owner + "." + currentMetaEntity.MetaWebMethod.WebMethodName;
        mWebMethods.PreviouslySelectedName = webMethodName;
      }



      mOperationGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);

    }

    #endregion

    private MetaDataSource mMetaDataSource;
    private BindableList<MetaEntity> mMetaEntities;
    private AddTableDialog.SelectionList mWebMethods;
  }
}
