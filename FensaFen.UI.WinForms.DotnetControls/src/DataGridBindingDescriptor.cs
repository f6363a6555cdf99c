/*
 * Describes one DataGrid column: a view descriptor, an optional control type, and the column style
 * created for it once bound. The constructors chain down to the (control type, view descriptor)
 * form, building a ViewDescriptor from title, object type, property path and converter when
 * needed. A null control type leaves the binder choice to the converter. The manager stores the
 * created style through SetColumnStyle, and the collection uses that style to find descriptors.
 */
namespace FensaFen.UI.WinForms.DotnetControls {
using System;
using System.ComponentModel;
using System.Windows.Forms;

[TypeConverter("FensaFen.UI.WinForms.DotnetControls.Design.DataGridBindingDescriptorTypeConverter, FensaFen.UI.WinForms.DotnetControls.Design")]
public class DataGridBindingDescriptor : GridBindingDescriptor {
#region Properties - Public

  private DataGridColumnStyle mColumnStyle;

  /// <summary>
  /// Null until the descriptor has been bound to a grid.
  /// </summary>
  public DataGridColumnStyle ColumnStyle {
    get {
      return mColumnStyle;
    }
  }

#endregion
#region Constructors/Destructors

  public DataGridBindingDescriptor(ViewDescriptor pViewDescriptor) : 
      base(pViewDescriptor) {
  }

  /// <summary>
  /// mControlType is a base-class field, assigned here after the base constructor has run.
  /// </summary>
  public DataGridBindingDescriptor(Type pControlType, ViewDescriptor pViewDescriptor) : this(pViewDescriptor) {
    mControlType = pControlType;
  }

  public DataGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath) :
      this(pColumnTitle, pObjectType, pPropertyPath, null, null) {
  }

  public DataGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, 
      Type pControlType) : this(pColumnTitle, pObjectType, pPropertyPath, null, pControlType) {
  }

  public DataGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath, 
      IDataConverter pConverter) : this(pColumnTitle, pObjectType, pPropertyPath, pConverter, null) {
  }

  public DataGridBindingDescriptor(string pColumnTitle, Type pObjectType, string pPropertyPath,
      IDataConverter pConverter, Type pControlType) 
      : this(pControlType, new ViewDescriptor(pColumnTitle, pObjectType, pPropertyPath, pConverter)) {
  }

#endregion
#region Methods - Public/Internal

  /// <summary>
  /// Used by <see cref="DataGridBindingManager"/> to set our mapping to the DataGrid's column styles.
  /// </summary>
  internal void SetColumnStyle(DataGridColumnStyle pColumnStyle) {
    mColumnStyle = pColumnStyle;
  }

#endregion
#region Methods: Protected

  /// <summary>
  /// Refreshing leaves the column style as it is.
  /// </summary>
  protected override void RefreshCore() {
  }

#endregion
}
}
