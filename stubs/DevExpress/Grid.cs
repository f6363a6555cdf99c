// Stand-in for DevExpress.XtraGrid (GridControl, level tree, columns, ColumnView/GridView/CardView) that
// FensaFen.UI.WinForms.DevExpressControls calls. Only the called members, plus the editing members a program
// edits cells through (ShowEditor/ActiveEditor/PostEditor, Get/SetRowCellValue, GetRowCellDisplayText).
// Rows come from the grid's data source; the main view's visible columns are shown in a DataGridView.
// Posting an edit raises the column's repository item Validating (the editor as sender), then
// InvalidValueException when it is refused, else ParseEditValue and writes the value to the row object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid {
  public class GridLevelNodeCollection : IEnumerable {
    private readonly List<GridLevelNode> mNodes = new List<GridLevelNode>();
    public int Count { get { return mNodes.Count; } }
    public GridLevelNode Add(string pRelationName, BaseView pTemplate) {
      var node = new GridLevelNode(pRelationName, pTemplate, false);
      mNodes.Add(node);
      return node;
    }
    public IEnumerator GetEnumerator() { return mNodes.GetEnumerator(); }
  }

  public class GridLevelNode {
    private readonly GridLevelNodeCollection mNodes = new GridLevelNodeCollection();
    internal GridLevelNode(string pRelationName, BaseView pTemplate, bool pIsRootLevel) {
      RelationName = pRelationName; LevelTemplate = pTemplate; IsRootLevel = pIsRootLevel;
    }
    public GridLevelNodeCollection Nodes { get { return mNodes; } }
    public BaseView LevelTemplate { get; set; }
    public bool IsRootLevel { get; private set; }
    public string RelationName { get; set; }
  }

  /// <summary>The grid control: a data source, a main view and a level tree of detail views.</summary>
  public class GridControl : Control {
    private readonly DataGridView mDisplay = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true };
    private readonly GridLevelNode mLevelTree;
    private object mDataSource;

    public GridControl() {
      Controls.Add(mDisplay);
      MainView = new GridView(this);
      mLevelTree = new GridLevelNode(null, MainView, true);
    }
    public BaseView MainView { get; set; }
    public GridLevelNode LevelTree { get { return mLevelTree; } }
    public bool ShowOnlyPredefinedDetails { get; set; }

    public object DataSource {
      get { return mDataSource; }
      set { mDataSource = value; RefreshDisplay(); }
    }

    internal IList List { get { return mDataSource == null ? null : ListBindingHelper.GetList(mDataSource) as IList; } }

    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      if (Visible) RefreshDisplay();
    }

    /// <summary>
    /// Only the main view's visible columns are drawn, in a read-only DataGridView. LevelTree
    /// detail views and ShowOnlyPredefinedDetails have no effect here, while the DevExpress grid
    /// shows master-detail rows and edits cells in place.
    /// </summary>
    internal void RefreshDisplay() {
      mDisplay.DataSource = null;
      mDisplay.Columns.Clear();
      var view = MainView as ColumnView;
      if (mDataSource == null || view == null) return;
      var columns = new List<GridColumn>();
      foreach (GridColumn column in view.Columns) if (column.Visible) columns.Add(column);
      columns.Sort((a, b) => a.VisibleIndex.CompareTo(b.VisibleIndex));
      foreach (var column in columns)
        mDisplay.Columns.Add(new DataGridViewTextBoxColumn { Name = column.Name, DataPropertyName = column.FieldName, HeaderText = column.Caption });
      mDisplay.DataSource = mDataSource;
    }
  }
}

namespace DevExpress.XtraGrid.Columns {
  public class OptionsColumn {
    public OptionsColumn() { AllowFocus = true; AllowSize = true; }
    public bool ReadOnly { get; set; }
    public bool AllowFocus { get; set; }
    public DefaultBoolean AllowSort { get; set; }
    public bool FixedWidth { get; set; }
    public bool AllowSize { get; set; }
  }

  public class GridColumn : Component {
    private readonly OptionsColumn mOptionsColumn = new OptionsColumn();
    private readonly AppearanceObject mAppearanceCell = new AppearanceObject();
    private RepositoryItem mDefaultEdit;
    private int mVisibleIndex = -1;
    public GridColumn() { Width = 75; }
    public string FieldName { get; set; }
    public string Caption { get; set; }
    public string Name { get; set; }
    public int VisibleIndex { get { return mVisibleIndex; } set { mVisibleIndex = value < 0 ? -1 : value; } }
    public bool Visible { get { return mVisibleIndex >= 0; } set { if (value != Visible) VisibleIndex = value ? (View == null ? 0 : View.VisibleColumns.Count) : -1; } }
    public RepositoryItem ColumnEdit { get; set; }
    /// <summary>The column's editor, or the default text editor.</summary>
    public RepositoryItem RealColumnEdit {
      get {
        if (ColumnEdit != null) return ColumnEdit;
        if (mDefaultEdit == null) mDefaultEdit = new RepositoryItemTextEdit();
        return mDefaultEdit;
      }
    }
    public OptionsColumn OptionsColumn { get { return mOptionsColumn; } }
    public DevExpress.Data.UnboundColumnType UnboundType { get; set; }
    public ColumnView View { get; internal set; }
    public int Width { get; set; }
    public int AbsoluteIndex { get { return View == null ? -1 : View.Columns.IndexOf(this); } }
    public AppearanceObject AppearanceCell { get { return mAppearanceCell; } }
    /// <summary>
    /// Does nothing in this stub. DevExpress resizes the column to fit its contents.
    /// </summary>
    public void BestFit() { }
    public override string ToString() { return Caption ?? FieldName; }
  }

  public class GridColumnCollection : IEnumerable {
    private readonly List<GridColumn> mColumns = new List<GridColumn>();
    private readonly ColumnView mView;
    internal GridColumnCollection(ColumnView pView) { mView = pView; }
    public int Count { get { return mColumns.Count; } }
    public GridColumn this[int pIndex] { get { return mColumns[pIndex]; } }
    public GridColumn Add() { return Add(new GridColumn()); }
    public GridColumn Add(GridColumn pColumn) { pColumn.View = mView; mColumns.Add(pColumn); return pColumn; }
    public GridColumn AddField(string pFieldName) { return Add(new GridColumn { FieldName = pFieldName, Name = "col" + pFieldName }); }
    public void AddRange(GridColumn[] pColumns) { foreach (var column in pColumns) Add(column); }
    public void Remove(GridColumn pColumn) { if (mColumns.Remove(pColumn)) pColumn.View = null; }
    public void Clear() { foreach (var column in mColumns) column.View = null; mColumns.Clear(); }
    public int IndexOf(GridColumn pColumn) { return mColumns.IndexOf(pColumn); }
    public GridColumn ColumnByName(string pName) { return mColumns.Find(c => c.Name == pName); }
    public IEnumerator GetEnumerator() { return mColumns.GetEnumerator(); }
  }

  public class GridColumnReadOnlyCollection : IEnumerable {
    private readonly List<GridColumn> mColumns;
    internal GridColumnReadOnlyCollection(List<GridColumn> pColumns) { mColumns = pColumns; }
    public int Count { get { return mColumns.Count; } }
    public GridColumn this[int pIndex] { get { return mColumns[pIndex]; } }
    public IEnumerator GetEnumerator() { return mColumns.GetEnumerator(); }
  }
}

namespace DevExpress.XtraGrid.Views.Base {
  public enum ShowButtonModeEnum { Default, ShowAlways, ShowForFocusedCell, ShowForFocusedRow, ShowOnlyInEditor }

  public class BaseView : Component {
    public GridControl GridControl { get; internal set; }
    public string ViewCaption { get; set; }
  }

  public class OptionsBehavior {
    public OptionsBehavior() { AutoPopulateColumns = true; }
    /// <summary>
    /// AutoPopulateColumns is only stored, so a view without columns shows none here. DevExpress
    /// creates columns from the data source's fields.
    /// </summary>
    public bool AutoPopulateColumns { get; set; }
  }

  /// <summary>A view of columns over the grid's rows; row handles are list indexes.</summary>
  public class ColumnView : BaseView {
    private readonly GridColumnCollection mColumns;
    private readonly OptionsBehavior mOptionsBehavior = new OptionsBehavior();
    private int mFocusedRowHandle;
    public ColumnView() { mColumns = new GridColumnCollection(this); }
    public ColumnView(GridControl pGridControl) : this() { GridControl = pGridControl; }
    public event InvalidValueExceptionEventHandler InvalidValueException;
    public GridColumnCollection Columns { get { return mColumns; } }
    public OptionsBehavior OptionsBehavior { get { return mOptionsBehavior; } }
    public ShowButtonModeEnum ShowButtonMode { get; set; }
    public GridColumn FocusedColumn { get; set; }
    public int FocusedRowHandle { get { return mFocusedRowHandle; } set { mFocusedRowHandle = value; } }
    public BaseEdit ActiveEditor { get; private set; }

    public GridColumnReadOnlyCollection VisibleColumns {
      get {
        var visible = new List<GridColumn>();
        foreach (GridColumn column in mColumns) if (column.Visible) visible.Add(column);
        visible.Sort((a, b) => a.VisibleIndex.CompareTo(b.VisibleIndex));
        return new GridColumnReadOnlyCollection(visible);
      }
    }

    private IList List { get { return GridControl == null ? null : GridControl.List; } }
    public int RowCount { get { return List == null ? 0 : List.Count; } }
    public object GetRow(int pRowHandle) {
      return pRowHandle >= 0 && pRowHandle < RowCount ? List[pRowHandle] : null;
    }

    private PropertyDescriptor GetProperty(GridColumn pColumn) {
      return List == null ? null : ListBindingHelper.GetListItemProperties(GridControl.DataSource).Find(pColumn.FieldName, false);
    }

    public object GetRowCellValue(int pRowHandle, GridColumn pColumn) {
      var pd = GetProperty(pColumn);
      var row = GetRow(pRowHandle);
      return pd == null || row == null ? null : pd.GetValue(row);
    }

    public void SetRowCellValue(int pRowHandle, GridColumn pColumn, object pValue) {
      var pd = GetProperty(pColumn);
      var row = GetRow(pRowHandle);
      if (pd == null || row == null) return;
      object value = pValue;
      var type = System.Nullable.GetUnderlyingType(pd.PropertyType) ?? pd.PropertyType;
      if (value != null && !type.IsInstanceOfType(value))
        value = TypeDescriptor.GetConverter(type).ConvertFrom(null, CultureInfo.CurrentCulture, value);
      pd.SetValue(row, value);
    }

    /// <summary>The cell's value as the column's editor formats it.</summary>
    public string GetRowCellDisplayText(int pRowHandle, GridColumn pColumn) {
      return pColumn.RealColumnEdit.GetDisplayText(this, GetRowCellValue(pRowHandle, pColumn));
    }

    /// <summary>Opens the focused column's editor on the focused cell.</summary>
    public void ShowEditor() {
      if (FocusedColumn == null || GetRow(FocusedRowHandle) == null) return;
      ActiveEditor = FocusedColumn.RealColumnEdit.CreateEditor();
      ActiveEditor.EditValue = GetRowCellValue(FocusedRowHandle, FocusedColumn);
    }

    /// <summary>Validates the active editor's value and writes it to the row; false when it is refused.</summary>
    public bool PostEditor() {
      if (ActiveEditor == null) return true;
      var item = FocusedColumn.RealColumnEdit;
      var validating = new CancelEventArgs();
      item.RaiseValidating(ActiveEditor, validating);
      if (validating.Cancel) {
        var args = new InvalidValueExceptionEventArgs("Invalid value", ActiveEditor.EditValue);
        if (InvalidValueException != null) InvalidValueException(this, args);
        ErrorText = args.ErrorText;
        return false;
      }
      var parse = new ConvertEditValueEventArgs(ActiveEditor.EditValue);
      item.RaiseParseEditValue(ActiveEditor, parse);
      SetRowCellValue(FocusedRowHandle, FocusedColumn, parse.Value);
      ErrorText = null;
      return true;
    }

    /// <summary>The error text of the last refused edit.</summary>
    public string ErrorText { get; private set; }

    public void ClearSelection() { }
    public void LayoutChanged() { if (GridControl != null && GridControl.MainView == this) GridControl.RefreshDisplay(); }
  }
}

namespace DevExpress.XtraGrid.Views.Grid {
  public class GridOptionsView {
    public GridOptionsView() { ShowGroupPanel = true; ShowColumnHeaders = true; ShowIndicator = true; }
    public bool ShowGroupPanel { get; set; }
    public bool ShowColumnHeaders { get; set; }
    /// <summary>
    /// ColumnAutoWidth starts false here. In DevExpress it defaults to true.
    /// </summary>
    public bool ColumnAutoWidth { get; set; }
    public bool ShowIndicator { get; set; }
  }

  public class GridOptionsDetail {
    public bool EnableMasterViewMode { get; set; }
  }

  public class GridView : ColumnView {
    private readonly GridOptionsView mOptionsView = new GridOptionsView();
    private readonly GridOptionsDetail mOptionsDetail = new GridOptionsDetail();
    public GridView() { }
    public GridView(GridControl pGridControl) : base(pGridControl) { }
    public GridOptionsView OptionsView { get { return mOptionsView; } }
    public GridOptionsDetail OptionsDetail { get { return mOptionsDetail; } }
    public bool IsGroupRow(int pRowHandle) { return pRowHandle < 0; }
    /// <summary>
    /// Selection is not tracked in this stub: the count is always 0 and the list is always empty.
    /// MakeRowVisible, BestFitColumns and ClearSelection do nothing.
    /// </summary>
    public int SelectedRowsCount { get { return 0; } }
    public int[] GetSelectedRows() { return new int[0]; }
    public void MakeRowVisible(int pRowHandle, bool pInvalidate) { }
    public void BestFitColumns() { }
  }
}

namespace DevExpress.XtraGrid.Views.Card {
  public class CardView : ColumnView {
    public CardView() { }
    public CardView(GridControl pGridControl) : base(pGridControl) { }
  }
}
