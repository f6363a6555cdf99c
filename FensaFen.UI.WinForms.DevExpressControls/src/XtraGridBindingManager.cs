using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Views.Grid;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.DevExpressControls {
  /// <summary>
  /// Provides DataBinding support for the DevExpress XtraGrid control.
  /// </summary>
  /// <seealso cref="FensaFen.UI.WinForms.BindingManager" />
  /// <seealso cref="FensaFen.UI.WinForms.DevExpressControls.XtraGridBindingDescriptor" />
  [Description("FensaFen DevForce grid binding support for the DevExpress XtraGrid Version 13.1")]
  [ToolboxItem(true)]
  [System.Drawing.ToolboxBitmap(typeof(System.Drawing.Bitmap))]
  [System.ComponentModel.Designer("FensaFen.UI.WinForms.DevExpressControls.Design.XtraGridBindingManagerDesigner, FensaFen.UI.WinForms.DevExpressControls.v13_1_5.Design")]
  public class XtraGridBindingManager : GridBindingManager {

    /// <summary>
    /// Obsolete. Will be removed after 12/1/2008
    /// </summary>
    [Obsolete("Will be removed after 12/1/2008")]
    private bool mDisableColorAdjustment;
    /// <summary>
    /// The view whose columns and grid control this manager drives; changing it through the
    /// ColumnView setter detaches the old view first.
    /// </summary>
    private ColumnView mColumnView;
    /// <summary>
    /// Columns this manager added itself; only these are removed from the view again on unbind.
    /// </summary>
    private Set<GridColumn> mRuntimeColumns = new Set<GridColumn>();
    /// <summary>
    /// Columns currently tied to a descriptor, so one grid column is never claimed by two
    /// descriptors.
    /// </summary>
    private Set<GridColumn> mBoundColumns = new Set<GridColumn>();
    /// <summary>
    /// Columns present before the first bind; their captions are kept rather than overwritten by
    /// the descriptor's display name.
    /// </summary>
    private Set<GridColumn> mDesignTimeColumns = new Set<GridColumn>();

    /// <summary>
    /// Constructs a new XtraGridBindingManager
    /// </summary>
    public XtraGridBindingManager() {
    }

    /// <summary>
    /// Constructs a new XtraGridBindingManager with the specified container.
    /// </summary>
    /// <param name="pContainer">The IContainer to be associated with the XtraGridBindingManager.</param>
    public XtraGridBindingManager(IContainer pContainer) : base(pContainer) {
    }

    /// <summary>
    /// Constructs a new XtraGridBindingManager with the specified bound type.
    /// </summary>
    /// <param name="pBoundType">The bound type</param>
    public XtraGridBindingManager(Type pBoundType) : this(null, pBoundType) {
    }
    /// <summary>
    /// Constructs a new XtraGridBindingManager with the specified grid view and bound type.
    /// </summary>
    /// <param name="pGridView">The XtraGrid view that this XtraGridBindingManager will be managing.</param>
    /// <param name="pBoundType">The type that this XtraGridBindingManager will be bound to.</param>
    /// <remarks>
    /// If the underlying grid control is does not already have a binding source associated
    /// with it then a new binding source will be associated with the grid control.
    /// </remarks>
    public XtraGridBindingManager(ColumnView pGridView, Type pBoundType)
      : this() {
      ColumnView = pGridView;
      BoundType = pBoundType;
    }

    /// <summary>
    /// Constructs a new XtraGridBindingManager with the specified grid view and binding source.
    /// </summary>
    /// <param name="pGridView">The XtraGrid view that this XtraGridBindingManager will be managing.</param>
    /// <param name="pBindingSource">The BindingSource to be used for this XtraGridBindingManager</param>
    public XtraGridBindingManager(ColumnView pGridView, BindingSource pBindingSource)
      : this() {
      ColumnView = pGridView;
      BindingSource = pBindingSource;
    }

    /// <summary>
    /// Constructs a new XtraGridBindingManager with a specified data source and control.
    /// </summary>
    /// <param name="pGridView">The ColumnView to which this XtraGridBindingManager is bound.</param>
    /// <param name="pDataSource">The source of the data for the control.</param>
    public XtraGridBindingManager(ColumnView pGridView, object pDataSource)
      : this() {
      ColumnView = pGridView;
      BindingSource.DataSource = pDataSource;
    }

    /// <summary>
    /// Returns the collection of binding descriptors associated with this manager.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    new public XtraGridBindingDescriptorCollection Descriptors {
      get { return (XtraGridBindingDescriptorCollection) base.Descriptors; }
    }

    /// <summary>
    /// Returns the GridControl that is associated with this XtraGridBindingManager.
    /// </summary>
    /// <seealso cref="FensaFen.UI.WinForms.BindingManager.BoundControl"/>
    public override Control BoundControl {
      get { return (ColumnView == null ? null : ColumnView.GridControl); }
    }
    /// <summary>
    /// Gets or sets the associated CardView.
    /// </summary>
    /// <value>A CardView.</value>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public CardView CardView {
      get {
        // In design mode a mismatched view type yields null; at run time the cast throws if the
        // view is not a CardView.
        return (IsDesignMode ? ColumnView as CardView : (CardView)ColumnView);
      }
      set {
        ColumnView = value;
      }
    }
    /// <summary>
    /// Gets or sets the associated GridView.
    /// </summary>
    /// <value>A GridView.</value>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public GridView GridView {
      get {
        return (IsDesignMode ? ColumnView as GridView : (GridView)ColumnView);
      }
      set {
        ColumnView = value;
      }
    }
    /// <summary>
    /// Gets or sets the associated ColumnView.
    /// </summary>
    /// <value>A CardView or GridView.</value>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DefaultValue(null)]
    [Browsable(false)]
    public ColumnView ColumnView {
      get {
        return mColumnView;
      }
      set {
        // Assigning the same view again would otherwise unhook and rehook events and clear its
        // columns.
        if (mColumnView == value) {
          return;
        }
        
        if (mColumnView != null && ! DesignMode) {
          mColumnView.InvalidValueException -= InvalidValueHandler;
          if (mColumnView.GridControl != null) {
            // Detach the old grid from the binding source before clearing its columns so the old
            // view stops showing this manager's data.
            mColumnView.GridControl.DataSource = null;
            mColumnView.Columns.Clear();
          }
        }

        mColumnView = value;

        if (mColumnView != null && ! DesignMode) {
          if (mColumnView.GridControl != null) {
            // A detail view gets its rows from the master relation, so only a root view is pointed
            // at the binding source.
            if (!IsDetailView(mColumnView)) {
              // Captured before assigning the data source, because assigning it may auto-generate
              // columns; those are cleared only when the view started empty.
              bool columnsAreEmpty = mColumnView.Columns.Count == 0;
              mColumnView.GridControl.DataSource = BindingSource;
              if (columnsAreEmpty)
                mColumnView.Columns.Clear();
            } else {
              // accessing the datasource will trigger inheritance from the master view
              var tempReference = DataSource;
            }

            // Only relations added through AddRelationView are shown as details; master mode stays
            // off until one is added.
            mColumnView.GridControl.ShowOnlyPredefinedDetails = true;
            EnableMasterViewMode = false;
          }

          mColumnView.InvalidValueException += InvalidValueHandler;

          // Columns are built only when binding is not suspended; otherwise binding runs later.
          if (!SuspendBinding && !DesignMode) {
            BindAll();
          }
          XtraGridFns.BestFitColumns(mColumnView);
        }
      }
    }
    /// <summary>
    /// Adds a GridLevelNode to the underlying GridView using the relation name specified 
    /// and a GridView as the relation view.
    /// </summary>
    /// <param name="pRelationDisplayName">The relation display name</param>
    /// <param name="pPropertyPath">The property path</param>
    /// <returns>A GridView</returns>
    public GridView AddRelationView(string pRelationDisplayName, string pPropertyPath) {
      PropertyDescriptor propDesc = PropertyDescriptorFns.GetPropertyDescriptor(BoundType, pPropertyPath);
      return AddRelationView(pRelationDisplayName, propDesc);
    }
    /// <summary>
    /// Adds a GridLevelNode to the underlying GridView using the relation name specified 
    /// and a GridView as the relation view.
    /// </summary>
    /// <param name="pRelationDisplayName">The relation display name</param>
    /// <param name="pDescriptor">The descriptor</param>
    /// <returns></returns>
    public GridView AddRelationView(string pRelationDisplayName, PropertyDescriptor pDescriptor) {

      if (mColumnView is CardView) {
        throw new FensaFenException("The AddRelationView method can not be used with the associated CardView");
      }

      // The descriptor must read a property of the bound type, e.g. a property declared on a base
      // class of it.
      if (!pDescriptor.ComponentType.IsAssignableFrom(BoundType)) {
        throw new ArgumentException("The descriptor's component type must be of type " + BoundType + " or one of its base classes");
      }

      if (DataSource is IAdaptiveList) {
        (DataSource as IAdaptiveList).AddPropertyDescriptor(pDescriptor);
      } else {
        PropertyDescriptorList.Get(BoundType).Add(pDescriptor);
      }

      // Existing rows are reset so the grid picks up the new relation property; with no rows there
      // is nothing to refresh.
      if (BindingSource.Count > 0) {
        BindingSource.ResetBindings(true);
      }

      string relationName = pDescriptor.Name;
      
      // The relation view shares the master's grid control and is registered as a child level
      // under the master's node.
      GridView relationView = new GridView(mColumnView.GridControl);
      GridLevelNode parentNode = GetNode(mColumnView);
      GridLevelNode childNode = parentNode.Nodes.Add(relationName, relationView);

      // Master mode is turned on only here, once a detail level exists.
      EnableMasterViewMode = true;
      childNode.LevelTemplate.ViewCaption = pRelationDisplayName;

      relationView.OptionsView.ShowGroupPanel = false;
      relationView.ShowButtonMode = mColumnView.ShowButtonMode;
      
      XtraGridFns.BestFitColumns(relationView);

      return relationView;
    }

    /// <summary>
    /// Releases all resources used by the <see cref="XtraGridBindingManager"/>.
    /// </summary>
    /// <param name="disposing">false to release only unmanaged resources</param>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        // Editor event handlers are removed for every bound column before the sets are cleared,
        // otherwise they could no longer be reached.
        foreach (GridColumn col in mBoundColumns)
          XtraGridColumnBinder.UnRegisterEvents(col.ColumnEdit);

        mRuntimeColumns.Clear();
        mBoundColumns.Clear();
        mDesignTimeColumns.Clear();

        if (mColumnView != null) {
          mColumnView.InvalidValueException -= InvalidValueHandler;
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Called after the BindingSource has been assigned
    /// </summary>
    protected override void OnBindingSourceChanged() {
      base.OnBindingSourceChanged();
      if (mColumnView != null && mColumnView.GridControl != null
        && !DesignMode && !IsDetailView(mColumnView)) {
        mColumnView.GridControl.DataSource = BindingSource;
      }

    }

    /// <summary>
    /// Fires the DataSourceChanged event.
    /// </summary>
    protected override void OnDataSourceChanged() {
      base.OnDataSourceChanged();
      if (mColumnView != null && mColumnView.GridControl != null
        && !DesignMode && !IsDetailView(mColumnView)) {
        mColumnView.GridControl.DataSource = BindingSource;
      }
    }

    ///<summary>
    ///Signals the control that initialization is complete.
    ///</summary>
    public override void EndInit() {
      base.EndInit();
      if (mColumnView == null || mColumnView.GridControl == null || DesignMode) {
        return;
      }

      GridControl gridControl = mColumnView.GridControl;
      // Reassigned only when different, to avoid a needless rebind of the grid; a detail view
      // gets its rows from the master relation and leaves the shared grid's data source alone.
      if (!IsDetailView(mColumnView) && gridControl.DataSource != BindingSource) {
        gridControl.DataSource = BindingSource;
      }

      gridControl.ShowOnlyPredefinedDetails = true;
      EnableMasterViewMode = false;
    }

    /// <summary>
    /// Creates a containing class for XtraGridBindingDescriptors.
    /// </summary>
    /// <returns>A XtraGridBindingDescriptorCollection</returns>
    protected override BindingDescriptorCollection CreateBindingDescriptorCollection() {
      return new XtraGridBindingDescriptorCollection();
    }

    /// <summary>
    /// Binds the data source each ControlBindingDescriptor 
    /// </summary>
    protected override void BindAll() {
      if (mColumnView == null) {
        return;
      }

      // Must run before base.BindAll so columns defined in the designer are recorded before any
      // runtime column is added.
      DetermineDesignTimeColumns();
      base.BindAll();
    }

    /// <summary>
    /// Core implementation of the  bind method for a specified BindingDescriptor.
    /// </summary>
    /// <param name="pDescriptor">The BindingDescriptor.</param>
    protected override void BindCore(BindingDescriptor pDescriptor) {
      if (mColumnView == null) 
        return;

      XtraGridBindingDescriptor descriptor = (XtraGridBindingDescriptor) pDescriptor;
      ViewDescriptor viewDescriptor = descriptor.ViewDescriptor;
      string fieldName = viewDescriptor.BindingName;

      // Registers the property first so the grid can resolve the field name even if the model
      // lacks that property.
      EnsurePropertyExists(viewDescriptor);
      ResetGridIfNoDescriptors();

      XtraGridColumnBinder cb = GetColumnBinder(descriptor);
      // Reuses an existing column when possible; a new column is added at the end and tracked as
      // runtime so unbind can remove it.
      GridColumn col = GetColumnByDescriptor(descriptor);

      if (col == null) {
        col = mColumnView.Columns.Add();
        // Runs before setting VisibleIndex so a view whose columns are all hidden does not stay
        // blank.
        ColumnVisibilityHack();
        col.VisibleIndex = mColumnView.Columns.Count - 1;
        mRuntimeColumns.Add(col);
      }

      mBoundColumns.Add(col);
      descriptor.SetColumn(col);

      // Duplicate binding names get suffixes, e.g. "Name", then "Name_0", "Name_1".
      col.Name = MakeUniqueColumnName(mColumnView, fieldName);
      if (!IsDesignTimeColumn(col)) {
        col.Caption = viewDescriptor.DisplayName;
      }

      // Editor and column setup are delegated to the binder chosen by control type or data
      // converter.
      cb.BindColumn(descriptor);
    }

    private bool IsDesignTimeColumn(GridColumn column) {
      return mDesignTimeColumns.Contains(column);
    }

    /// <summary>
    /// Core implementation of the unbind method for a specified BindingDescriptor.
    /// </summary>
    /// <param name="pDescriptor">The BindingDescriptor.</param>
    protected override void UnbindCore(BindingDescriptor pDescriptor) {
      XtraGridBindingDescriptor descriptor = (XtraGridBindingDescriptor) pDescriptor;
      GridColumn col = descriptor.Column;
      if (col == null) {
        return;
      }

      descriptor.SetColumn(null);

      // Design-time columns stay in the view; only runtime columns are removed.
      if (mRuntimeColumns.Contains(col)) {
        if (mColumnView != null) {
          mColumnView.Columns.Remove(col);
        }
        mRuntimeColumns.Remove(col);
      }

      mBoundColumns.Remove(col);
    }

    private void EnsurePropertyExists(ViewDescriptor pViewDescriptor) {
      // Adding the desciptor to the property descriptors makes it so
      // that properties that exist in the designer, but not in the
      // the model will be able to show errors.
      // Remove this line to turn off this feature.
      if (DataSource is IAdaptiveList) {
        (DataSource as IAdaptiveList).AddPropertyDescriptor(pViewDescriptor.PropertyDescriptor);
      } else {
        PropertyDescriptorList.Get(BoundType).Add(pViewDescriptor.PropertyDescriptor);
      }
    }

    private void ResetGridIfNoDescriptors() {
      // Only when no descriptors exist yet, bound columns left from an earlier binding are
      // dropped; unbound columns are kept.
      if (Descriptors.Count > 0 || mColumnView.Columns.Count == 0) {
        return;
      }

      // Iterates a copy because columns are removed during the loop.
      foreach (GridColumn pColumn in new IterIsolate(mColumnView.Columns)) {
        if (pColumn.UnboundType == DevExpress.Data.UnboundColumnType.Bound) {
          mColumnView.Columns.Remove(pColumn);
        }
      }
    }

    private void DetermineDesignTimeColumns() {
      if (mColumnView == null) {
        return;
      }

      if (mColumnView.Columns.Count == 0) {
        return;
      }

      // Recorded only once; later binds would otherwise count runtime columns as design-time
      // columns.
      if (mDesignTimeColumns.Count > 0) {
        return;
      }

      mDesignTimeColumns.Clear();
      foreach (GridColumn col in mColumnView.Columns) {
        mDesignTimeColumns.Add(col);
      }
    }


    private static string MakeUniqueColumnName(ColumnView pGridView, string pBindingName) {
      string colName = pBindingName;
      int i = 0;
      string tempName = colName;
      while (pGridView.Columns.ColumnByName(tempName) != null) {
        tempName = colName + "_" + i.ToString();
        i++;
      }
      return tempName;
    }

    private static XtraGridColumnBinder GetColumnBinder(XtraGridBindingDescriptor pBindingDescriptor) {
      ViewDescriptor viewDescriptor = pBindingDescriptor.ViewDescriptor;

      // #161:Specifying a Control type in a GridBindingDescriptor throws an exception 
      Type controlType = pBindingDescriptor.ControlType;
      XtraGridColumnBinder cb;
      // An explicit control type wins; otherwise the binder is picked from the data converter.
      if (controlType != null) {
        cb = XtraGridBinderMap.GetDataBinder(controlType);
        if (cb == null) {
          throw new NotSupportedException("No suitable XtraGridColumnBinder could be found for a " + controlType.Name
            + ". Are you missing an assembly reference?");
        }
      } else {
        cb = XtraGridBinderMap.GetDataBinder(viewDescriptor.DataConverter);
        if (cb == null) {
          throw new NotSupportedException("No XtraGridColumnBinder is compatible with column " + viewDescriptor.DisplayName + ". Are you missing an assembly reference?");
        }
      }

      return cb;
    }


    // 35:Blank Grid When Binding Runtime Columns
    private GridColumn GetColumnByDescriptor(XtraGridBindingDescriptor pBindingDescriptor) {
      // The stored column is reused only if it still belongs to the current view.
      if (pBindingDescriptor.Column != null && pBindingDescriptor.Column.View == mColumnView) {
        return pBindingDescriptor.Column;
      }

      string bindingName = pBindingDescriptor.ViewDescriptor.BindingName;

      foreach (GridColumn col in mColumnView.Columns) {
        // Skips columns already claimed, so two descriptors with the same field never share one
        // column.
        if (bindingName.Equals(col.FieldName) && !mBoundColumns.Contains(col)) // 117:XtraGrid column binding broke in latest DevExpress version
          return col;
      }
      return null;
    }

    private bool IsDetailView(ColumnView pGridView) {
      return GetRelationName(pGridView) != null;
    }

    private string GetRelationName(ColumnView pGridView) {
      GridLevelNode node = GetNode(pGridView);
      // The root level has no relation, so a root view returns null and is not a detail view.
      return (node != null && ! node.IsRootLevel ? node.RelationName : null);
    }

    private GridLevelNode GetNode(ColumnView pGridView) {
      if (pGridView == null) {
        return null;
      }

      GridControl gridControl = pGridView.GridControl;
      if (gridControl == null) {
        return null;
      }

      GridLevelNode node = GetNode(gridControl.LevelTree, pGridView);

      return node;
    }

    /// <summary>
    /// Depth-first search of the level tree; null when the view is not a level template.
    /// </summary>
    private GridLevelNode GetNode(GridLevelNode pNode, ColumnView pGridView) {
      if (pNode.LevelTemplate == pGridView) {
        return pNode;
      }

      foreach (GridLevelNode node in pNode.Nodes) {
        GridLevelNode ndTemp = GetNode(node, pGridView);
        if (ndTemp != null) {
          return ndTemp;
        }
      }
      return null;
    }

    private void InvalidValueHandler(object pSender, InvalidValueExceptionEventArgs pArgs) {
      // Shows the error in the cell rather than throwing.
      pArgs.ExceptionMode = ExceptionMode.DisplayError;
      XtraGridBindingDescriptor lDescriptor;
      var lView = (ColumnView) pSender;
      // Falls back to the field name when the column is not linked to a descriptor.
      lDescriptor = Descriptors.Get(lView.FocusedColumn);
      if (lDescriptor == null) {
        lDescriptor = Descriptors.GetByBindingName(lView.FocusedColumn.FieldName, 0) as XtraGridBindingDescriptor;
      }

      if (lDescriptor == null) {
        return;
      }

      try {
        // 238:Xtragrid column binding doesn't respond as other controls do
        lDescriptor.DataConverter.Parse(lDescriptor.ViewDescriptor.PropertyDescriptor.PropertyType, pArgs.Value);
      } catch (Exception ex) {
        pArgs.ErrorText = ex.Message;
      }
    }



    private void ColumnVisibilityHack() {
      if (mColumnView.Columns.Count == 0) {
        return;
      }

      // Only acts when there are columns but none is visible.
      if (mColumnView.VisibleColumns.Count > 0) {
        return;
      }

      DevExpress.XtraGrid.Columns.GridColumn lColumn = mColumnView.Columns[0];
      if (lColumn.Visible) {
        int lIndex = lColumn.VisibleIndex;
        // Toggling visibility of the first column, keeping its index, makes the view recompute its
        // visible columns.
        lColumn.Visible = false;
        lColumn.VisibleIndex = lIndex;
      } else {
        lColumn.Visible = true;
        lColumn.Visible = false;
      }
    }

    /// <summary>
    /// Obsolete. Will be removed after 12/1/2008
    /// </summary>
    public bool DisableColorAdjustment {
      get {
        return mDisableColorAdjustment;
      }
      set {
        mDisableColorAdjustment = value;
      }
    }

    private bool EnableMasterViewMode {
      set {
        // Card views have no master-detail options, so the setter does nothing for them.
        if (mColumnView is GridView)
          ((GridView)mColumnView).OptionsDetail.EnableMasterViewMode = value;
      }
    }
  }

}
