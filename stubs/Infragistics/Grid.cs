// Stand-in for Infragistics.Win.UltraWinGrid (UltraGrid, UltraCombo and their layout object model) that
// FensaFen.UI.WinForms.InfragisticsControls calls. Only the called members, plus the row/cell members a
// program edits cells through. The layout's bands and columns are built from the data source's item
// properties (list-valued properties give child bands up to MaxBandDepth); band 0 is shown in a
// DataGridView, and a cell update raises BeforeCellUpdate before it reaches the list object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace Infragistics.Shared {
  // The callers only import this namespace; a namespace exists in an assembly only through a type.
  internal static class NamespaceMarker { }
}

namespace Infragistics.Win.UltraWinGrid {
  public enum NewBandLoadStyle { Show, Hide }
  public enum NewColumnLoadStyle { Show, Hide }
  public enum ExcludeFromColumnChooser { Default, True, False }
  public enum Activation { AllowEdit, ActivateOnly, NoEdit, Disabled }
  public enum Nullable { Automatic, Null, EmptyString, Nothing, Disallow }
  public enum ButtonDisplayStyle { OnMouseEnter, Always, OnCellActivate, OnRowActivate }
  public enum UltraComboStyle { DropDown, DropDownValidate }
  public enum ColumnStyle {
    Default, Edit, EditButton, Button, DropDown, DropDownList, DropDownValidate, DropDownCalendar, Color, Image,
    CheckBox, TriStateCheckBox, Currency, Integer, IntegerNonNegativeWithSpin, Double, DoublePositive
  }

  public class ColumnHeader {
    public string Caption { get; set; }
    public int VisiblePosition { get; set; }
  }

  public class BandHeader {
    public string Caption { get; set; }
  }

  public class GroupByBox {
    public bool Hidden { get; set; }
  }

  public class UltraGridColumn {
    private readonly ColumnHeader mHeader = new ColumnHeader();
    private readonly Infragistics.Win.EmbeddableEditorBase mEditor = new Infragistics.Win.EmbeddableEditorBase();
    private readonly Infragistics.Win.Appearance mCellAppearance = new Infragistics.Win.Appearance();
    internal PropertyDescriptor mProperty;

    internal UltraGridColumn(UltraGridBand pBand, string pKey, PropertyDescriptor pProperty) {
      Band = pBand; Key = pKey; mProperty = pProperty; mHeader.Caption = pKey;
      if (pProperty != null) DataType = pProperty.PropertyType;
    }
    public string Key { get; private set; }
    public UltraGridBand Band { get; private set; }
    public ColumnHeader Header { get { return mHeader; } }
    public bool Hidden { get; set; }
    public bool IsBound { get { return mProperty != null; } }
    public ExcludeFromColumnChooser ExcludeFromColumnChooser { get; set; }
    public Infragistics.Win.EmbeddableEditorBase Editor { get { return mEditor; } }
    public Type DataType { get; set; }
    public object ValueList { get; set; }
    public string MaskInput { get; set; }
    public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskDataMode { get; set; }
    public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskClipMode { get; set; }
    public Infragistics.Win.UltraWinMaskedEdit.MaskMode MaskDisplayMode { get; set; }
    public Activation CellActivation { get; set; }
    public Nullable Nullable { get; set; }
    public ColumnStyle Style { get; set; }
    public Control EditorControl { get; set; }
    public string Format { get; set; }
    public int MaxLength { get; set; }
    public object MaxValue { get; set; }
    public object MinValue { get; set; }
    public ButtonDisplayStyle ButtonDisplayStyle { get; set; }
    public Infragistics.Win.Appearance CellAppearance { get { return mCellAppearance; } }
    public override string ToString() { return Key; }
  }

  public class ColumnsCollection : IEnumerable<UltraGridColumn> {
    private readonly List<UltraGridColumn> mColumns = new List<UltraGridColumn>();
    internal ColumnsCollection(UltraGridBand pBand) { Band = pBand; }
    public UltraGridBand Band { get; private set; }
    public int Count { get { return mColumns.Count; } }
    public UltraGridColumn this[int pIndex] { get { return mColumns[pIndex]; } }
    public UltraGridColumn this[string pKey] {
      get {
        int index = IndexOf(pKey);
        if (index < 0) throw new ArgumentException("Key not found: " + pKey);
        return mColumns[index];
      }
    }
    public int IndexOf(string pKey) { return mColumns.FindIndex(c => c.Key == pKey); }
    /// <summary>Adds an unbound column.</summary>
    public UltraGridColumn Add(string pKey) { return Add(pKey, null); }
    internal UltraGridColumn Add(string pKey, PropertyDescriptor pProperty) {
      var column = new UltraGridColumn(Band, pKey, pProperty);
      column.Header.VisiblePosition = mColumns.Count;
      mColumns.Add(column);
      return column;
    }
    public void Remove(string pKey) {
      int index = IndexOf(pKey);
      if (index >= 0) mColumns.RemoveAt(index);
    }
    public IEnumerator<UltraGridColumn> GetEnumerator() { return mColumns.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
  }

  public class UltraGridBand {
    private readonly BandHeader mHeader = new BandHeader();
    internal UltraGridBand(UltraGridLayout pLayout, string pKey, UltraGridBand pParentBand, UltraGridColumn pParentColumn) {
      Layout = pLayout; Key = pKey; ParentBand = pParentBand; ParentColumn = pParentColumn;
      Columns = new ColumnsCollection(this);
      mHeader.Caption = pKey;
    }
    public string Key { get; private set; }
    public ColumnsCollection Columns { get; private set; }
    public bool Hidden { get; set; }
    public object Tag { get; set; }
    public BandHeader Header { get { return mHeader; } }
    public UltraGridColumn ParentColumn { get; private set; }
    public UltraGridBand ParentBand { get; private set; }
    public UltraGridLayout Layout { get; private set; }
    public override string ToString() { return Key; }
  }

  public class BandsCollection : IEnumerable {
    internal readonly List<UltraGridBand> mBands = new List<UltraGridBand>();
    public int Count { get { return mBands.Count; } }
    public UltraGridBand this[int pIndex] { get { return mBands[pIndex]; } }
    public IEnumerator GetEnumerator() { return mBands.GetEnumerator(); }
  }

  public class UltraGridLayout {
    private readonly BandsCollection mBands = new BandsCollection();
    private readonly BandsCollection mBandsSerializer = new BandsCollection();
    private readonly GroupByBox mGroupByBox = new GroupByBox();
    internal UltraGridLayout(Control pGrid) { Grid = pGrid; MaxBandDepth = 100; Build(null, null); }
    public Control Grid { get; private set; }
    public NewBandLoadStyle NewBandLoadStyle { get; set; }
    public NewColumnLoadStyle NewColumnLoadStyle { get; set; }
    public int MaxBandDepth { get; set; }
    public BandsCollection Bands { get { return mBands; } }
    /// <summary>The bands laid out at design time (none here).</summary>
    public BandsCollection BandsSerializer { get { return mBandsSerializer; } }
    public GroupByBox GroupByBox { get { return mGroupByBox; } }

    // Builds or refreshes the bands and columns from the list's item properties; known bands and
    // columns are kept, new ones take the load styles.
    internal void Build(object pDataSource, string pDataMember) {
      // Without a data source the layout still holds a root band, as at design time.
      var keep = new List<UltraGridBand>();
      if (pDataSource != null) {
        object list = string.IsNullOrEmpty(pDataMember) ? pDataSource : ListBindingHelper.GetList(pDataSource, pDataMember);
        var properties = ListBindingHelper.GetListItemProperties(list);
        BuildBand(ListBindingHelper.GetListItemType(list).Name, null, null, properties, 1, keep);
      } else {
        BuildBand("Band 0", null, null, new PropertyDescriptorCollection(null), 1, keep);
      }
      mBands.mBands.Clear();
      mBands.mBands.AddRange(keep);
    }

    private void BuildBand(string pKey, UltraGridBand pParentBand, UltraGridColumn pParentColumn,
                           PropertyDescriptorCollection pProperties, int pDepth, List<UltraGridBand> pBands) {
      // The root band stays the same object whatever list the source holds; child bands go by key.
      var band = mBands.mBands.Find(b => b.ParentBand == pParentBand && (pParentBand == null || b.Key == pKey));
      if (band == null) {
        band = new UltraGridBand(this, pKey, pParentBand, pParentColumn);
        band.Hidden = pParentBand != null && NewBandLoadStyle == NewBandLoadStyle.Hide;
      }
      pBands.Add(band);
      var children = new List<PropertyDescriptor>();
      foreach (PropertyDescriptor pd in pProperties) {
        int index = band.Columns.IndexOf(pd.Name);
        UltraGridColumn column;
        if (index < 0) {
          column = band.Columns.Add(pd.Name, pd);
          column.Hidden = NewColumnLoadStyle == NewColumnLoadStyle.Hide;
        } else {
          column = band.Columns[index];
          column.mProperty = pd;
        }
        if (IsChildList(pd.PropertyType)) children.Add(pd);
      }
      if (pDepth >= MaxBandDepth) return;
      foreach (var pd in children) {
        var itemType = ListBindingHelper.GetListItemType(pd.PropertyType);
        BuildBand(pd.Name, band, band.Columns[pd.Name], TypeDescriptor.GetProperties(itemType), pDepth + 1, pBands);
      }
    }

    private static bool IsChildList(Type pType) {
      return typeof(IList).IsAssignableFrom(pType) && !pType.IsArray;
    }
  }

  public class UltraGridCell {
    internal UltraGridCell(UltraGridRow pRow, UltraGridColumn pColumn) { Row = pRow; Column = pColumn; }
    public UltraGridRow Row { get; private set; }
    public UltraGridColumn Column { get; private set; }

    public object Value {
      get { return Column.mProperty == null ? null : Column.mProperty.GetValue(Row.ListObject); }
      set {
        var args = new BeforeCellUpdateEventArgs(this, value);
        Row.Grid.OnBeforeCellUpdate(args);
        // An unbound column holds no value in this stub: a set is dropped after BeforeCellUpdate
        // and a read gives null. UltraGrid keeps a value for each unbound cell of each row.
        if (args.Cancel || Column.mProperty == null) return;
        object converted = value;
        if (value != null && !Column.DataType.IsInstanceOfType(value))
          converted = TypeDescriptor.GetConverter(Column.DataType).ConvertFrom(null, CultureInfo.CurrentCulture, value);
        Column.mProperty.SetValue(Row.ListObject, converted);
      }
    }

    /// <summary>The value as shown: through the column editor's data filter, else its value list.</summary>
    public string Text {
      get {
        object value = Value;
        var filter = Column.Editor.DataFilter;
        if (filter != null) {
          var args = new Infragistics.Win.EditorDataFilterConvertArgs(this, value, typeof(string), Infragistics.Win.ConversionDirection.EditorToDisplay);
          object display = filter.Convert(args);
          if (args.Handled) return display == null ? "" : display.ToString();
        }
        var list = Column.ValueList as Infragistics.Win.ValueList;
        if (list != null) {
          var item = list.FindByDataValue(value);
          if (item != null) return item.DisplayText;
        }
        return value == null ? "" : value.ToString();
      }
    }
  }

  public class CellsCollection {
    private readonly UltraGridRow mRow;
    internal CellsCollection(UltraGridRow pRow) { mRow = pRow; }
    /// <summary>
    /// Each access here creates a new cell object, so two reads of one cell are never the same
    /// reference and nothing set on a cell survives. UltraGrid keeps one cell object for each row
    /// and column.
    /// </summary>
    public UltraGridCell this[string pKey] { get { return new UltraGridCell(mRow, mRow.Band.Columns[pKey]); } }
  }

  public class UltraGridRow {
    internal UltraGridRow(UltraGrid pGrid, UltraGridBand pBand, object pListObject, int pIndex) {
      Grid = pGrid; Band = pBand; ListObject = pListObject; Index = pIndex;
    }
    internal UltraGrid Grid { get; private set; }
    public UltraGridBand Band { get; private set; }
    public object ListObject { get; private set; }
    public int Index { get; private set; }
    public CellsCollection Cells { get { return new CellsCollection(this); } }
  }

  public class RowsCollection : IEnumerable {
    private readonly List<UltraGridRow> mRows;
    internal RowsCollection(List<UltraGridRow> pRows) { mRows = pRows; }
    public int Count { get { return mRows.Count; } }
    public UltraGridRow this[int pIndex] { get { return mRows[pIndex]; } }
    public IEnumerator GetEnumerator() { return mRows.GetEnumerator(); }
  }

  public class InitializeLayoutEventArgs : EventArgs {
    public InitializeLayoutEventArgs(UltraGridLayout pLayout) { Layout = pLayout; }
    public UltraGridLayout Layout { get; private set; }
  }

  public class BeforeCellUpdateEventArgs : CancelEventArgs {
    public BeforeCellUpdateEventArgs(UltraGridCell pCell, object pNewValue) { Cell = pCell; NewValue = pNewValue; }
    public UltraGridCell Cell { get; private set; }
    public object NewValue { get; private set; }
  }

  public delegate void InitializeLayoutEventHandler(object sender, InitializeLayoutEventArgs e);
  public delegate void BeforeCellUpdateEventHandler(object sender, BeforeCellUpdateEventArgs e);

  /// <summary>The grid: a layout of bands over its data source, band 0 shown in a DataGridView.</summary>
  public class UltraGrid : Control, ISupportInitialize {
    private readonly UltraGridLayout mLayout;
    private readonly DataGridView mView = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, ReadOnly = true };
    private object mDataSource;
    private string mDataMember;

    public UltraGrid() {
      mLayout = new UltraGridLayout(this);
      Controls.Add(mView);
    }
    public event InitializeLayoutEventHandler InitializeLayout;
    public event BeforeCellUpdateEventHandler BeforeCellUpdate;
    public UltraGridLayout DisplayLayout { get { return mLayout; } }

    public object DataSource {
      get { return mDataSource; }
      set { SetDataBinding(value, null); }
    }

    public void SetDataBinding(object pDataSource, string pDataMember) { SetDataBinding(pDataSource, pDataMember, false, false); }

    /// <summary>
    /// pHideNewColumns and pHideNewBands are ignored here. New columns and bands take the layout's
    /// load styles instead. UltraGrid hides them when these arguments are true.
    /// </summary>
    public void SetDataBinding(object pDataSource, string pDataMember, bool pHideNewColumns, bool pHideNewBands) {
      mDataSource = pDataSource;
      mDataMember = pDataMember;
      DataBind();
    }

    /// <summary>Rebuilds the layout from the data source and shows band 0's visible columns.</summary>
    public void DataBind() {
      mLayout.Build(mDataSource, mDataMember);
      if (InitializeLayout != null) InitializeLayout(this, new InitializeLayoutEventArgs(mLayout));
      RefreshView();
    }

    /// <summary>The rows of band 0.</summary>
    public RowsCollection Rows {
      // Every read builds new row objects from the list, so nothing set on a row outlives the
      // read. UltraGrid's rows persist between reads.
      get {
        var rows = new List<UltraGridRow>();
        var list = mDataSource == null ? null : ListBindingHelper.GetList(mDataSource, mDataMember) as IList;
        if (list != null && mLayout.Bands.Count > 0)
          for (int i = 0; i < list.Count; i++) rows.Add(new UltraGridRow(this, mLayout.Bands[0], list[i], i));
        return new RowsCollection(rows);
      }
    }

    internal void OnBeforeCellUpdate(BeforeCellUpdateEventArgs pArgs) {
      if (BeforeCellUpdate != null) BeforeCellUpdate(this, pArgs);
    }

    protected override void OnVisibleChanged(EventArgs e) {
      base.OnVisibleChanged(e);
      if (Visible) RefreshView();
    }

    private void RefreshView() {
      mView.DataSource = null;
      mView.Columns.Clear();
      if (mDataSource == null || mLayout.Bands.Count == 0) return;
      var columns = new List<UltraGridColumn>();
      foreach (var column in mLayout.Bands[0].Columns)
        if (!column.Hidden && column.IsBound) columns.Add(column);
      columns.Sort((a, b) => a.Header.VisiblePosition.CompareTo(b.Header.VisiblePosition));
      foreach (var column in columns)
        mView.Columns.Add(new DataGridViewTextBoxColumn { Name = column.Key, DataPropertyName = column.Key, HeaderText = column.Header.Caption });
      mView.DataSource = mDataSource;
      mView.DataMember = mDataMember ?? "";
    }

    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  /// <summary>A drop-down combo whose list has a grid layout; Value is the selected item's ValueMember value.</summary>
  public class UltraCombo : ComboBox {
    private readonly UltraGridLayout mLayout;
    public UltraCombo() { mLayout = new UltraGridLayout(this); }
    public event EventHandler ValueChanged;
    public UltraGridLayout DisplayLayout { get { return mLayout; } }
    /// <summary>
    /// DropDownStyle, AllowNull and ReadOnly only store their values in this stub. The list is
    /// never limited to its items and never locked. UltraCombo enforces DropDownValidate and
    /// ReadOnly.
    /// </summary>
    public new UltraComboStyle DropDownStyle { get; set; }
    public Infragistics.Win.DefaultableBoolean AllowNull { get; set; }
    public bool ReadOnly { get; set; }
    [Bindable(true)]
    public object Value { get { return SelectedValue; } set { SelectedValue = value; } }
    public void SetDataBinding(object pDataSource, string pDataMember) {
      mLayout.Build(pDataSource, pDataMember);
      DataSource = pDataSource;
    }
    protected override void OnSelectedValueChanged(EventArgs e) {
      base.OnSelectedValueChanged(e);
      if (ValueChanged != null) ValueChanged(this, e);
    }
  }
}
