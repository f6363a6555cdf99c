namespace FensaFen.UI.WinForms.DotnetControls {

using System;
using System.ComponentModel;
using System.Windows.Forms;
using FensaFen.UI;
using FensaFen.Util;

/// <summary>
/// Data-aware DataGrid component class
/// </summary>
/// <remarks>
/// The <see cref="DataGridBindingManager"/> is the managed component that binds a DataGrid to a list of data objects.  
/// It manages the relationship of the grid's column styles to the bound list of data objects.
/// </remarks>
[
  ToolboxItem(true),
  Designer("FensaFen.UI.WinForms.DotnetControls.Design.DataGridBindingManagerDesigner, FensaFen.UI.WinForms.DotnetControls.Design"),
  System.Drawing.ToolboxBitmap(typeof(System.Drawing.Bitmap)),
]
public class DataGridBindingManager : GridBindingManager {

#region Properties - Public

  private DataGrid mGrid;
  private DataGridTableStyle mTableStyle;

  /// <summary>
  /// The <c>DataGrid</c> to which the <c>DataGridBindingManager</c> is bound.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
  DefaultValue(null)]
  public DataGrid DataGrid {
    get {
      return mGrid;
    }

    set {
      if (mGrid == value) {
        return;
      }

      // Detaches the old grid by dropping this manager's table style and clearing its data source.
      // In design mode the grid is left alone.
      if (mGrid != null && !DesignMode) {
        mGrid.TableStyles.Remove(mTableStyle);
        mGrid.DataSource = null;
      }

      mGrid = value;
      if (mGrid != null && !DesignMode) {
        // Each new grid gets a fresh table style, mapped to the binding source's list name so that
        // the grid applies it to that list.
        mTableStyle = new DataGridTableStyle();
        mTableStyle.MappingName = BindingSource.GetListName(null);
        // Not added when the grid already holds a style with this mapping name. TableStyles does
        // not accept two styles with the same name.
        if (mGrid.TableStyles[mTableStyle.MappingName] == null) {
          mGrid.TableStyles.Add(mTableStyle);
        }
        mGrid.DataSource = BindingSource;

        // Rebuilds all columns against the new table style unless binding is suspended.
        if (!SuspendBinding && !DesignMode) {
          UnbindAll();
          BindAll();
        }
      }
    }
  }

  public override Control BoundControl {
    get {
      return DataGrid;
    }
  }

  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Browsable(false)]
  new public DataGridBindingDescriptorCollection Descriptors {
    get {
      return (DataGridBindingDescriptorCollection) base.Descriptors;
    }
  }
#endregion
#region Constructors/Destructors

  /// <summary>
  /// The table style exists from construction on, so OnDataSourceChanged and UnbindAll can use it
  /// before a grid is assigned.
  /// </summary>
  public DataGridBindingManager() {
    mTableStyle = new DataGridTableStyle();
  }

  public DataGridBindingManager(System.ComponentModel.IContainer pContainer)
      : base(pContainer) {
    mTableStyle = new DataGridTableStyle();
  }
  
  public DataGridBindingManager(Type pBoundType) : this() {
    BoundType = pBoundType;
  }

  public DataGridBindingManager(DataGrid pGrid, Type pBoundType) : this() {
    this.DataGrid = pGrid;
    this.BoundType = pBoundType;
  }

  public DataGridBindingManager(DataGrid pGrid, BindingSource pBindingSource)
      : this() {
    this.DataGrid = pGrid;
    this.BindingSource = pBindingSource;
  }

  /// <summary>
  /// The data source goes into the existing BindingSource instead of replacing it.
  /// </summary>
  public DataGridBindingManager(DataGrid pGrid, object pDataSource)
      : this() {
    this.DataGrid = pGrid;
    BindingSource.DataSource = pDataSource;
  }
#endregion
#region Event Management/Handling
  /// <summary>
  /// Keeps the table style's mapping name and the grid's source in step with a replaced
  /// BindingSource.
  /// </summary>
  protected override void OnBindingSourceChanged() {

    base.OnBindingSourceChanged();
 
    if ((mGrid != null) && !DesignMode) {
      mTableStyle.MappingName = BindingSource.GetListName(null);
      mGrid.DataSource = BindingSource;
    }
  }

  protected override void OnDataSourceChanged() {
    // Updated before the base handler runs, so the style already matches the new list name.
    mTableStyle.MappingName = BindingSource.GetListName(null);
    base.OnDataSourceChanged();
  }
#endregion
#region Methods - Protected/Overridden

  protected override BindingDescriptorCollection CreateBindingDescriptorCollection() {
    return new DataGridBindingDescriptorCollection();
  }

  protected override void BindCore(BindingDescriptor pDescriptor) {
    BindCore((DataGridBindingDescriptor) pDescriptor);
  }

  protected override void UnbindCore(BindingDescriptor pDescriptor) {
    DataGridBindingDescriptor descriptor = (DataGridBindingDescriptor) pDescriptor;
    // Only the column style is removed. The descriptor keeps its reference to it.
    mTableStyle.GridColumnStyles.Remove(descriptor.ColumnStyle);
  }

  protected override void UnbindAll() {
    // Removes every column style, including any not created through a descriptor.
    mTableStyle.GridColumnStyles.Clear();
  }

  /// <summary>
  /// Overridable method that binds a descriptor to the internal model of the DataGrid.
  /// </summary>
  protected virtual void BindCore(DataGridBindingDescriptor pDescriptor) {

    // An explicit control type selects the binder directly. Otherwise the converter picks the
    // best-fitting one. Either way, a missing binder throws NotSupportedException.
    DataGridColumnBinder binder;

    if (pDescriptor.ControlType != null) {
      binder = DataGridBinderMap.GetDataBinder(pDescriptor.ControlType);
      if (binder == null) {
        throw new NotSupportedException("No suitable DataGridColumnBinder could be found for a " +
          pDescriptor.ControlType.Name + ". Are you missing an assembly reference?");
      }
    } else {
      binder = DataGridBinderMap.GetDataBinder(pDescriptor.DataConverter);
      if (binder == null) {
        throw new NotSupportedException("No DataGridColumnBinder is compatible with column " +
          pDescriptor.ViewDescriptor.DisplayName + ". Are you missing an assembly reference?");
      }
    }

    DataGridColumnStyle columnStyle = binder.CreateColumnStyle();
    // Linked before BindColumn. If BindColumn throws, the descriptor still references a style that
    // was never added.
    pDescriptor.SetColumnStyle(columnStyle);
    binder.BindColumn(columnStyle, pDescriptor.ViewDescriptor);

    // By default this is the property name, set by BindColumn.
    string mappingName = columnStyle.MappingName;
    GridColumnStylesCollection stylesCollection = mTableStyle.GridColumnStyles;
    bool hadZeroColumns = (stylesCollection.Count == 0);

    // If mapping name is already in the list, design an alternate mapping name by appending a number
    if (stylesCollection.Contains(mappingName)) {
      int count = 0;
      do {
        // Example: a second column on property "Name" becomes "Name__0" and a third becomes
        // "Name__1".
        mappingName = pDescriptor.ViewDescriptor.PropertyDescriptor.Name + "__" + (count++);
      }
      while (stylesCollection.Contains(mappingName));

      columnStyle.MappingName = mappingName;
      // The decorator exposes the same property under the new name, so the grid can still read
      // values for the renamed column.
      columnStyle.PropertyDescriptor = new PropertyDescriptorDecorator(mappingName, pDescriptor.ViewDescriptor.PropertyDescriptor);
    }

    // By default, grid is loaded with one column - so clear it here if the first column gets added
    if (hadZeroColumns) {
      stylesCollection.Clear();
    }

    // Mono's collection drops the column's PropertyDescriptor on Add, so it is set again.
    PropertyDescriptor propertyDescriptor = columnStyle.PropertyDescriptor;
    stylesCollection.Add(columnStyle);
    columnStyle.PropertyDescriptor = propertyDescriptor;
  }
#endregion
}
}
